// Stand-in for the launcher's download server: signs the user in with the form POST
// of FileDownloader, answers the file's address and serves it with range requests.
namespace DownloadServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = WebApplication.Create(args);
            string files = Path.GetFullPath(app.Configuration["files"]);

            app.MapPost("/download", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                if (form["user"] != app.Configuration["user"] || form["password"] != app.Configuration["password"])
                    return Results.StatusCode(403);
                return Results.Text(request.Scheme + "://" + request.Host + "/files/"
                    + Uri.EscapeDataString(form["downloadtype"]) + "/" + Uri.EscapeDataString(form["file"]));
            });

            app.MapGet("/files/{type}/{file}", (string type, string file) =>
                Results.File(Path.Combine(files, type, file), enableRangeProcessing: true));

            app.Run();
        }
    }
}
