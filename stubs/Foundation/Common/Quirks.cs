// Stand-in for the maker's SDK quirks (Foundation.Common.Debugging): named switches read from the executable's
// configuration file (appSettings "Quirk.<name>"); an absent quirk has its type's default value.
using System.Configuration;
using Foundation.Common.Data;

namespace Foundation.Common.Debugging
{
    public static class Quirks
    {
        public static readonly QuirkContainer Instance = new QuirkContainer();
    }

    public sealed class QuirkContainer
    {
        public IValueProvider<T> Get<T>(string name)
            => ValueProvider.Create(() =>
            {
                var text = ConfigurationManager.AppSettings["Quirk." + name];
                return string.IsNullOrEmpty(text) ? default(T) : BitCodec.Decode<T>(text);
            });
    }
}
