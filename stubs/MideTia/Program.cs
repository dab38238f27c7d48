// Stand-in for the desktop app MideTia and its Inno Setup installer, not the real ones. Published as
// MideTia.exe it is the app, and stays open until it is closed. Run as the installer (with /LOG=…),
// it copies itself over the app's MideTia.exe in the folder the service runs from (the parent of the
// service folder it is run from), writes the installer's success line into that log and exits 0.
var log = args.FirstOrDefault(a => a.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase));
if (log is null)
{
    Thread.Sleep(Timeout.Infinite);
    return 0;
}

var self = Environment.ProcessPath!;
var appFolder = Path.GetDirectoryName(Path.GetDirectoryName(self))!;
File.Copy(self, Path.Combine(appFolder, "MideTia.exe"), overwrite: true);
File.WriteAllText(log["/LOG=".Length..].Trim('"'), "Installation process succeeded.\r\n");
return 0;
