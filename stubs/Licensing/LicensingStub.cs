// The licence service's stand-in: the real service can't be had, so this minimal program takes its
// place and ALWAYS REFUSES. Every request gets 403 {"status":"refused","message":…}; it never
// issues a licence, a trial or a download.
namespace Stubs.Licensing;

public static class LicensingStub
{
    public const string Message = "Licence service stand-in: every request is refused.";

    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();

        app.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return context.Response.WriteAsJsonAsync(new { status = "refused", message = Message });
        });

        return app;
    }
}
