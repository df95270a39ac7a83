// Stand-in for the code protector's runtime: string lookup, start-up hooks and null guard under their hidden names.
// No text is recovered: every lookup answers the marker "#" + n.
using System;

public static class OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP
{
    public static class AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG
    {
        public static string FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(int n) => "#" + n;
    }
}

public static class KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ
{
    public static class INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ
    {
        public static void EIPKPIACGKODADBAJADKAGAFENDGMFFOHGLD() { }
    }
}

public static class ILDOPOHJAHEBEHKHFGMKHMBOFBMKNALMBCPN
{
    public static void BEENIBBJLCDOLFBEHOLILJNBAFFFHBBAGGPB() { }
}

public static class PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF
{
    public static class JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI
    {
        public static T LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG<T>(T value, string name) where T : class
            => value ?? throw new ArgumentNullException(name);
    }
}

public static class ProtectedStrings
{
    public static class StringTable
    {
        public static string Get(int n) => "#" + n;
    }
}

public static class StringTable
{
    public static string Get(int n) => "#" + n;
}

namespace ModuleInitialization
{
    public static class ModuleInitializer
    {
        public static void Initialize() { }
    }
}

namespace ServiceState
{
    public static class StartupGuard
    {
        public static readonly Guard Current = new Guard();

        public sealed class Guard
        {
            public void Initialize() { }
        }
    }

    public static class ContainerBinding
    {
        public static readonly Binding Default = new Binding();

        public sealed class Binding
        {
            public T Bind<T>(T value, string name) where T : class
                => value ?? throw new ArgumentNullException(name);
        }
    }

    public static class EncryptedStrings
    {
        public static class Decoder
        {
            public static string Get(int n) => "#" + n;
        }
    }
}
