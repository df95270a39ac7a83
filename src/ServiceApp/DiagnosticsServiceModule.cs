/*
 * Registers the exception previewer, two decorators that are applied on top of it, and the
 * error-reporting service controls. All of them are singletons.
 */
using Foundation.Vpn.Sdk;
using Foundation.Common.Diagnostics;

namespace ServiceApp
{
    class DiagnosticsServiceModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            _ = PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF.JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI.LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG(registrar, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1370));

            registrar.RegisterSingleton<IExceptionPreviewer, ExceptionPreviewer>();
            // Both decorators are registered against the same interface after the base
            // ExceptionPreviewer, so resolving IExceptionPreviewer goes through them.
            registrar.RegisterSingletonDecorator<IExceptionPreviewer, TargetAssemblyVersionPreviewerDecorator>();
            registrar.RegisterSingletonDecorator<IExceptionPreviewer, OutOfMemoryExceptionPreviewerDecorator>();

            registrar.RegisterSingleton<ErrorReportingServiceControls>();
        }
    }
}
