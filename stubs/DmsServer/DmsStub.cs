// Stand-in for the DMS server and its sign-in service (see README). It keeps projects, folders,
// documents with their versions and the sync-client releases in memory, starts from seed.json and
// serves the routes that the client's controllers call, doing the work on what the client sends.
using System.Text;
using System.Text.Json;

namespace DmsServer;

public static class DmsStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
        foreach (var version in store.Documents.SelectMany(d => d.Versions))
        {
            version.Bytes ??= Encoding.UTF8.GetBytes(version.Text ?? "");
        }
        var tokens = new HashSet<string>();

        app.MapPost("/connect/token", (HttpRequest request) =>
        {
            var form = request.Form;
            if (!store.Users.Any(u => u.Name == form["username"] && u.Password == form["password"]))
            {
                return Results.Unauthorized();
            }
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return Results.Ok(new { access_token = token, token_type = "Bearer" });
        });

        // Every DMS route needs a token that the sign-in handed out.
        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            bool known;
            lock (tokens) known = header.StartsWith("Bearer ") && tokens.Contains(header["Bearer ".Length..]);
            if (context.Request.Path.StartsWithSegments("/api") && !known)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/api/projects/", () => Locked(store, () => Results.Ok(store.Projects)));

        // The client sends both ids, either of them empty: a folder's children, a project's top
        // level, or with neither the organization folders.
        app.MapGet("/api/folders/subfolders", (string? folderId, string? projectId) => Locked(store, () =>
        {
            Guid? parentId = Guid.TryParse(folderId, out var parent) ? parent : null;
            Guid? ofProject = Guid.TryParse(projectId, out var project) ? project : null;
            return Results.Ok(store.Folders.Where(f => f.DeletedAt == null && (parentId != null
                ? f.ParentFolderId == parentId
                : f.ParentFolderId == null && f.ProjectId == ofProject)).Select(f => FolderDto(store, f)).ToList());
        }));

        app.MapGet("/api/folders/{id:guid}", (Guid id, bool? includeDeleted) => Locked(store, () =>
        {
            var folder = store.Folders.FirstOrDefault(f => f.FolderId == id && (f.DeletedAt == null || includeDeleted == true));
            return folder == null ? Results.NotFound() : Results.Ok(FolderDto(store, folder));
        }));

        app.MapPost("/api/folders/", (Folder folder) => Locked(store, () =>
        {
            store.Folders.RemoveAll(f => f.FolderId == folder.FolderId);
            folder.DeletedAt = null;
            store.Folders.Add(folder);
            return Results.Ok();
        }));

        app.MapDelete("/api/folders/{id:guid}", (Guid id) => Locked(store, () =>
        {
            var folder = store.Folders.FirstOrDefault(f => f.FolderId == id);
            if (folder == null)
            {
                return Results.NotFound();
            }
            MarkDeleted(store, folder, DateTime.UtcNow);
            return Results.NoContent();
        }));

        app.MapGet("/api/documents/", (Guid folderId) => Locked(store, () =>
            Results.Ok(store.Documents.Where(d => d.FolderId == folderId && d.DeletedAt == null).Select(DocumentDto).ToList())));

        app.MapGet("/api/documents/{id:guid}", (Guid id) => Locked(store, () =>
        {
            var document = store.Documents.FirstOrDefault(d => d.DocumentId == id && d.DeletedAt == null);
            return document == null ? Results.NotFound() : Results.Ok(DocumentDto(document));
        }));

        app.MapGet("/api/documents/{id:guid}/versions/{versionId:guid}", (Guid id, Guid versionId) => Locked(store, () =>
        {
            var version = store.Documents.FirstOrDefault(d => d.DocumentId == id)?.Versions.FirstOrDefault(v => v.VersionId == versionId);
            return version == null ? Results.NotFound() : Results.Bytes(version.Bytes!, "application/octet-stream");
        }));

        app.MapPost("/api/documents/", (Document document) => Locked(store, () =>
        {
            if (!store.Folders.Any(f => f.FolderId == document.FolderId && f.DeletedAt == null) && !store.Projects.Any(p => p.ProjectId == document.FolderId))
            {
                return Results.NotFound();
            }
            store.Documents.RemoveAll(d => d.DocumentId == document.DocumentId);
            document.DeletedAt = null;
            document.Versions = [];
            store.Documents.Add(document);
            return Results.Ok();
        }));

        app.MapPost("/api/documents/{id:guid}/versions/{versionId:guid}", async (Guid id, Guid versionId, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return Locked(store, () =>
            {
                var document = store.Documents.FirstOrDefault(d => d.DocumentId == id && d.DeletedAt == null);
                if (document == null)
                {
                    return Results.NotFound();
                }
                document.Versions.Add(new DocumentVersion { VersionId = versionId, Bytes = body.ToArray(), CreatedAt = DateTime.UtcNow });
                return Results.Ok();
            });
        });

        app.MapDelete("/api/documents/{id:guid}", (Guid id) => Locked(store, () =>
        {
            var document = store.Documents.FirstOrDefault(d => d.DocumentId == id);
            if (document == null)
            {
                return Results.NotFound();
            }
            document.DeletedAt ??= DateTime.UtcNow;
            return Results.NoContent();
        }));

        app.MapGet("/api/syncclient/version", (string currentVersion, string platform) => Locked(store, () =>
        {
            var newest = store.Releases.Where(r => r.Platform == platform).MaxBy(r => Version.Parse(r.Version));
            return newest != null && Version.Parse(newest.Version) > Version.Parse(currentVersion)
                ? Results.Ok(new { newest.Version, newest.DownloadUrl })
                : Results.NoContent();
        }));

        return app;
    }

    private static IResult Locked(Store store, Func<IResult> handler)
    {
        lock (store)
        {
            return handler();
        }
    }

    private static void MarkDeleted(Store store, Folder folder, DateTime now)
    {
        folder.DeletedAt ??= now;
        foreach (var document in store.Documents.Where(d => d.FolderId == folder.FolderId))
        {
            document.DeletedAt ??= now;
        }
        foreach (var child in store.Folders.Where(f => f.ParentFolderId == folder.FolderId).ToList())
        {
            MarkDeleted(store, child, now);
        }
    }

    private static object FolderDto(Store store, Folder f) => new
    {
        f.FolderId,
        f.ParentFolderId,
        f.ProjectId,
        f.Name,
        f.DeletedAt,
        IsProjectFolder = true,
        HasSubfolders = store.Folders.Any(c => c.ParentFolderId == f.FolderId && c.DeletedAt == null)
    };

    private static object DocumentDto(Document d)
    {
        var newest = d.Versions.LastOrDefault();
        return new
        {
            d.DocumentId,
            d.FolderId,
            d.Name,
            d.DeletedAt,
            VersionId = newest?.VersionId ?? Guid.Empty,
            LastUpdated = newest?.CreatedAt,
            AmountOfVersions = d.Versions.Count
        };
    }
}

public class Store
{
    public List<User> Users { get; set; } = [];
    public List<Project> Projects { get; set; } = [];
    public List<Folder> Folders { get; set; } = [];
    public List<Document> Documents { get; set; } = [];
    public List<Release> Releases { get; set; } = [];
}

public record User(string Name, string Password);

public record Project(Guid ProjectId, string Name);

public record Release(string Platform, string Version, string DownloadUrl);

public class Folder
{
    public Guid FolderId { get; set; }
    public Guid? ParentFolderId { get; set; }
    public Guid? ProjectId { get; set; }
    public string Name { get; set; } = "";
    public DateTime? DeletedAt { get; set; }
}

public class Document
{
    public Guid DocumentId { get; set; }
    public Guid FolderId { get; set; }
    public Guid? ProjectId { get; set; }
    public string Name { get; set; } = "";
    public DateTime? DeletedAt { get; set; }
    public List<DocumentVersion> Versions { get; set; } = [];
}

public class DocumentVersion
{
    public Guid VersionId { get; set; }
    public string? Text { get; set; }
    public byte[]? Bytes { get; set; }
    public DateTime CreatedAt { get; set; }
}
