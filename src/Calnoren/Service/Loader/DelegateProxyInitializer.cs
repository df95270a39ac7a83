/*
 * Fills the static fields of a delegate type with delegates bound to methods resolved by metadata
 * token from this assembly's manifest module. The caller passes the type's row number, and each
 * field's own token, offset by a fixed constant, names the method it receives.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Calnoren.Service.Loader
{
    internal class DelegateProxyInitializer
    {
        internal static Module ManifestModule;

        static DelegateProxyInitializer()
        {
            ManifestModule = typeof(DelegateProxyInitializer).Assembly.ManifestModule;
        }

        internal delegate void ProxyDelegate(object o);

        internal static void InitializeProxies(int typemdt)
        {
            var delegateType = ManifestModule.ResolveType(0x02000000 + typemdt);
            foreach (var field in delegateType.GetFields())
            {
                var method = (MethodInfo)ManifestModule.ResolveMethod(field.MetadataToken + 100663296);
                // With no target object the resolved method must be static and match the
                // delegate's signature, or CreateDelegate throws.
                field.SetValue(null, Delegate.CreateDelegate(delegateType, method));
            }
        }
    }
}
