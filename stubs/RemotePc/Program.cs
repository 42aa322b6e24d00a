// Stand-in for the remote PC that receives the files sent by ArcRemote's transfer window: not
// the real remote. It accepts WebSockets at ws://127.0.0.1:<port>/, saves each complete item
// under its own name in <folder>, drops cancelled ones and prints a line for each item received.
// Usage: dotnet run --project stubs/RemotePc -- <port> <folder>
using System.Net;
using System.Net.WebSockets;
using System.Text;

string folder = Path.GetFullPath(args[1]);
Directory.CreateDirectory(folder);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("PC remoto in ascolto su ws://127.0.0.1:" + args[0] + "/, file salvati in " + folder);

while (true)
{
    var context = await listener.GetContextAsync();
    if (context.Request.IsWebSocketRequest)
        _ = Receive((await context.AcceptWebSocketAsync(null)).WebSocket);
    else
    {
        context.Response.StatusCode = 400;
        context.Response.Close();
    }
}

// One item at a time on a connection: FILE_START|id|size|name, binary chunks, then FILE_END or FILE_CANCEL.
async Task Receive(WebSocket socket)
{
    var buffer = new byte[128 * 1024];
    string[] header = [];
    string partPath = "";
    FileStream? file = null;
    try
    {
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                message.WriteTo(file!);
                continue;
            }

            string text = Encoding.UTF8.GetString(message.ToArray());
            if (text.StartsWith("FILE_START|"))
            {
                header = text.Split('|', 4);
                partPath = Path.Combine(folder, Path.GetFileName(header[3]) + ".part");
                file = File.Create(partPath);
            }
            else if (text == "FILE_END" && file != null)
            {
                long length = file.Length;
                file.Dispose();
                file = null;
                File.Move(partPath, Path.Combine(folder, Path.GetFileName(header[3])), true);
                Console.WriteLine("Ricevuto: " + header[3] + " (" + length + " byte) da " + header[1]);
            }
            else if (text == "FILE_CANCEL" && file != null)
            {
                file.Dispose();
                file = null;
                File.Delete(partPath);
                Console.WriteLine("Annullato: " + header[3] + " da " + header[1]);
            }
        }
    }
    catch (WebSocketException) { }
    if (file != null)
    {
        file.Dispose();
        File.Delete(partPath);
    }
}
