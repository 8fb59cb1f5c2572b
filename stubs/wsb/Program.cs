// Stand-in for Windows Sandbox's `wsb` command line, which needs Windows Sandbox (a Windows host
// program and the virtual machines it starts). It answers only what WindowsSandboxCli sends, always
// with --raw, so JSON. A sandbox is a background process of this program (the "machine" verb) with a
// loopback address of its own; when its configuration holds a LogonCommand it serves the guest's
// GET /api/status on port 4243. The state lives in a folder under the temp directory, so that one
// command sees what another started.
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

const int BootMilliseconds = 1000;
string stateDir = Path.Combine(Path.GetTempPath(), "wsb-stand-in");
Directory.CreateDirectory(stateDir);
string[] words = args.Where(arg => arg != "--raw").ToArray();
string id = Option("--id");
// Every command that names a sandbox (exec, ip, stop, connect) needs a running one.
Sandbox target = id == null ? null : Find(id);
if (id != null && target == null)
{
    return Fail($"Sandbox {id} not found.");
}

switch (words.FirstOrDefault())
{
    case "start":
        if (Running().Any())
        {
            return Fail("A sandbox is already running; Windows Sandbox runs one at a time.");
        }
        string newId = Guid.NewGuid().ToString();
        string address = NextAddress();
        File.WriteAllText(StateFile(newId, ".wsb"), Option("--config") ?? "");
        int machinePid = StartDetached("/dev/null", Environment.ProcessPath!, "machine", newId, address);
        Save(new Sandbox(newId, address, machinePid, DateTime.UtcNow, 0));
        return Print(new { Id = newId });
    case "list":
        return Print(new { WindowsSandboxEnvironments = Running().Select(sandbox => new { sandbox.Id }) });
    case "exec":
        return Booted(target) ? Print(new { ExitCode = 0 }) : Fail($"Sandbox {id} is still booting and can't run commands yet.");
    case "ip":
        var networks = Booted(target) ? new[] { new { IpV4Address = target.Address } } : [];
        return Print(new { Networks = networks });
    case "stop":
        Kill(target.MachinePid, target.Id);
        Kill(target.WindowPid, "WindowsSandboxRemoteSession");
        foreach (string file in Directory.GetFiles(stateDir, target.Id + ".*"))
        {
            File.Delete(file);
        }
        return 0;
    case "connect":
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            int windowPid = StartDetached(StateFile(target.Id, ".window.log"), "WindowsSandboxRemoteSession");
            Save(target with { WindowPid = windowPid });
        }
        return 0;
    case "machine":
        RunMachine(words[1], words[2]);
        return 0;
    default:
        return Fail($"Unknown command: {string.Join(' ', args)}");
}

string Option(string name)
{
    int index = Array.IndexOf(words, name);
    return index >= 0 && index + 1 < words.Length ? words[index + 1] : null;
}

string StateFile(string sandboxId, string extension) => Path.Combine(stateDir, sandboxId + extension);

int Print(object value)
{
    Console.WriteLine(JsonSerializer.Serialize(value));
    return 0;
}

int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}

void Save(Sandbox sandbox) => File.WriteAllText(StateFile(sandbox.Id, ".json"), JsonSerializer.Serialize(sandbox));

// A process is alive while its command line names what it was started for; a zombie's is empty.
bool Alive(int pid, string marker)
{
    try
    {
        return pid > 0 && File.ReadAllText($"/proc/{pid}/cmdline").Contains(marker);
    }
    catch (IOException)
    {
        return false;
    }
}

void Kill(int pid, string marker)
{
    if (Alive(pid, marker))
    {
        using Process process = Process.GetProcessById(pid);
        process.Kill();
    }
}

IEnumerable<Sandbox> Running() =>
    Directory.GetFiles(stateDir, "*.json")
        .Select(file => JsonSerializer.Deserialize<Sandbox>(File.ReadAllText(file))!)
        .Where(sandbox => Alive(sandbox.MachinePid, sandbox.Id));

Sandbox Find(string sandboxId) => Running().FirstOrDefault(sandbox => sandbox.Id == sandboxId);

bool Booted(Sandbox sandbox) => DateTime.UtcNow - sandbox.Started >= TimeSpan.FromMilliseconds(BootMilliseconds);

// 127.0.0.2 to 127.0.0.254 in turn, so a new sandbox never gets the address of the one before it.
string NextAddress()
{
    string counterFile = Path.Combine(stateDir, "last-address");
    int last = File.Exists(counterFile) ? int.Parse(File.ReadAllText(counterFile)) : 1;
    int next = (last - 1) % 253 + 2;
    File.WriteAllText(counterFile, next.ToString());
    return $"127.0.0.{next}";
}

// Starts a program that outlives this one, its output sent to logPath rather than to this
// program's caller, whose pipes it must not hold.
int StartDetached(string logPath, string program, params string[] arguments)
{
    ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
    foreach (string argument in new[] { "-c", "log=$1; shift; exec \"$@\" >>\"$log\" 2>&1 </dev/null", "sh", logPath, program }.Concat(arguments))
    {
        startInfo.ArgumentList.Add(argument);
    }
    using Process process = Process.Start(startInfo)!;
    return process.Id;
}

// The sandbox's virtual machine: boots, then serves the guest's status API when its configuration
// holds a LogonCommand (which starts the guest's service), and runs until stopped.
void RunMachine(string sandboxId, string address)
{
    Thread.Sleep(BootMilliseconds);
    bool hasLogonCommand = XDocument.Parse(File.ReadAllText(StateFile(sandboxId, ".wsb"))).Descendants("LogonCommand").Any();
    if (!hasLogonCommand)
    {
        Thread.Sleep(Timeout.Infinite);
    }

    Stopwatch uptime = Stopwatch.StartNew();
    using HttpListener listener = new HttpListener();
    listener.Prefixes.Add($"http://{address}:4243/");
    listener.Start();
    while (true)
    {
        HttpListenerContext context = listener.GetContext();
        if (context.Request.Url!.AbsolutePath == "/api/status")
        {
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new
            {
                status = "Running",
                uptime = uptime.Elapsed.ToString(@"hh\:mm\:ss"),
                message = $"Sandbox {sandboxId} is running."
            }));
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        context.Response.Close();
    }
}

record Sandbox(string Id, string Address, int MachinePid, DateTime Started, int WindowPid);
