// Stand-in for the maker's licence/registration server (RegistrationApi.RegUrl, Register.ashx), which is
// not reachable here. It takes the form posts RegistrationApi sends and ALWAYS REFUSES: a registration
// request gets a refusal text (never "ok"), "chk" answers "3" (e-mail not registered), "chku" answers "0"
// (no newer version), "feedback" and "logerr" are accepted (empty 200) and printed here. It never issues a key.
// Usage: dotnet run --project stubs/RegistrationServer -- [port]   (default 5080, bound to 127.0.0.1)
using System.Net;
using System.Text;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Registration stand-in listening on http://127.0.0.1:{port}/Register/Register.ashx (always refuses)");

while (true)
{
    var ctx = await listener.GetContextAsync();
    string body;
    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        body = await reader.ReadToEndAsync();
    var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(kv => kv.Split('=', 2))
        .ToDictionary(kv => WebUtility.UrlDecode(kv[0]), kv => kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
    var fields = string.Join(", ", form.Select(kv => $"{kv.Key}={kv.Value}"));
    var action = form.GetValueOrDefault("action", "");
    var answer = action switch
    {
        "chk" => "3",
        "chku" => "0",
        "feedback" or "logerr" => "",
        _ => "Máy chủ đăng ký thử nghiệm: không cấp mã đăng ký (registration refused).",
    };
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} action={(action == "" ? "register" : action)}: {fields} -> \"{answer}\"");
    var bytes = Encoding.UTF8.GetBytes(answer);
    ctx.Response.StatusCode = 200;
    ctx.Response.ContentType = "text/plain; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}
