// Stand-in for the maker's SDK basics (Foundation.Common): Bool, value events, guards, disposables and small helpers.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Foundation.Common
{
    [DataContract]
    public struct Bool : IEquatable<Bool>
    {
        [DataMember]
        private bool value;

        public Bool(bool value) { this.value = value; }

        public static readonly Bool True = new Bool(true);
        public static readonly Bool False = new Bool(false);

        public static implicit operator bool(Bool b) => b.value;
        public static implicit operator Bool(bool b) => new Bool(b);

        public bool Equals(Bool other) => value == other.value;
        public override bool Equals(object obj) => obj is Bool b && Equals(b);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value) { Value = value; }

        public T Value { get; }
    }

    public delegate void ValueEventHandler<T>(object sender, ValueEventArgs<T> e);

    public interface ICloneable<out T>
    {
        T Clone();
    }

    public static class Disposable
    {
        public static readonly IDisposable Empty = new ActionDisposable(null);

        public static IDisposable Create(Action dispose) => new ActionDisposable(dispose);

        public static void TryDispose(object value)
        {
            (value as IDisposable)?.Dispose();
        }

        private sealed class ActionDisposable : IDisposable
        {
            private Action _dispose;

            public ActionDisposable(Action dispose) { _dispose = dispose; }

            public void Dispose() => System.Threading.Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }

    public static class Guard
    {
        public static void ArgumentNotNull(object value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
        }

        public static T NotNull<T>(T value, string name) where T : class
            => value ?? throw new ArgumentNullException(name);
    }

    public static class NullArgument
    {
        public static T EnsureNotNull<T>(T value, string name) where T : class
            => value ?? throw new ArgumentNullException(name);
    }

    public static class CommonExtensions
    {
        public static T EnsureNotNull<T>(this T value, string name) where T : class
            => value ?? throw new ArgumentNullException(name);

        /// <summary>Observes a fault so it never surfaces as an unobserved task exception.</summary>
        public static void IgnoreFault(this Task task)
        {
            task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static bool SafeSetException<T>(this TaskCompletionSource<T> source, Exception exception)
            => source.TrySetException(exception);

        /// <summary>Finds the first exception of type T in the exception, its inner chain and aggregate members.</summary>
        public static bool TryUnwrapInnerException<T>(this Exception exception, out T found) where T : Exception
        {
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e is T t) { found = t; return true; }
                if (e is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                        if (inner.TryUnwrapInnerException(out found)) return true;
                }
            }
            found = null;
            return false;
        }
    }

    public static class Chrono
    {
        public static long ToUnixTimeMilliseconds(DateTime time)
            => new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time).ToUnixTimeMilliseconds();

        public static long ToUnixTimeMilliseconds(DateTimeOffset time) => time.ToUnixTimeMilliseconds();
    }
}

namespace Foundation.Common.Serialization
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Script.Serialization;

    public static class ObjectFormatter
    {
        public static T FromJson<T>(string json) => new JavaScriptSerializer().Deserialize<T>(json);
    }
}

namespace Foundation.Extensions
{
    using System;
    using System.Reflection;

    public static class AssemblyExtensions
    {
        public static string GetProductName(this Assembly assembly)
            => assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;

        public static Version GetProductVersion(this Assembly assembly)
            => assembly.GetName().Version;

        /// <summary>The release is the build part of the file version.</summary>
        public static int GetProductRelease(this Assembly assembly)
        {
            var file = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            return Version.TryParse(file, out var v) ? Math.Max(v.Build, 0) : 0;
        }
    }
}
