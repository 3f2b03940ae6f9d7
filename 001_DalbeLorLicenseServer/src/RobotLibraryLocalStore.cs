using System.Security.Cryptography;
using System.Text.Json;

namespace DalbeLor.LicenseServer;

public sealed class RobotLibraryLocalStore
{
    public string Root { get; }
    private string StatePath => Path.Combine(Root, "library-state.json");
    public RobotLibraryLocalState State { get; private set; } = new(new(),new());
    public RobotLibraryLocalStore(string root)
    {
        Root=Path.GetFullPath(root);
        if(File.Exists(StatePath))State=JsonSerializer.Deserialize<RobotLibraryLocalState>(File.ReadAllBytes(StatePath),Protocol.Json) ?? State;
    }
    public string Destination(RobotLibraryEntry entry)
    {
        RobotLibraryCatalog.ValidatePath(entry.RelativePath);
        // The hash prefix in the folder name gives different content with the same revision its
        // own directory.
        return Path.Combine(Root,"Models",entry.Manufacturer,entry.Id.ToString("N"),entry.Revision+"-"+entry.Sha256[..12],Path.GetFileName(entry.RelativePath));
    }
    public string Status(RobotLibraryEntry entry)
    {
        if(!State.Installed.TryGetValue(entry.Id,out var installed)||!File.Exists(installed.Path))
            return State.Seen.TryGetValue(entry.Id,out var seen)?seen>=entry.Revision?"Nicht heruntergeladen":"Aktualisiert":"Neu";
        using var file=File.OpenRead(installed.Path);
        // The file is compared against the hash recorded at install time, not the catalog, so
        // local edits are detected separately from available updates.
        if(!Convert.ToHexString(SHA256.HashData(file)).Equals(installed.Sha256,StringComparison.OrdinalIgnoreCase))return "Lokal verändert";
        return installed.Sha256.Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase)?"Aktuell":"Update verfügbar";
    }
    public void Register(RobotLibraryEntry entry,string path) => Save(state =>
    {
        // Keeps the entry with the higher revision. An equal revision overwrites, which refreshes
        // the hash and path.
        if(!state.Installed.TryGetValue(entry.Id,out var installed)||installed.Revision<=entry.Revision)
            state.Installed[entry.Id]=new(entry.Id,entry.Revision,entry.Sha256,Path.GetFullPath(path));
    });
    public void MarkSeen(IEnumerable<RobotLibraryEntry> entries) => Save(state =>
    {
        foreach(var entry in entries)state.Seen[entry.Id]=Math.Max(state.Seen.GetValueOrDefault(entry.Id),entry.Revision);
    });
    private void Save(Action<RobotLibraryLocalState> update)
    {
        Directory.CreateDirectory(Root);
        FileStream? guard=null;
        // Retries about 20 times, 25 ms apart. After that the IOException propagates to the
        // caller.
        for(int attempt=0;guard==null;attempt++)
        {
            try{guard=new FileStream(StatePath+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException) when(attempt<20){Thread.Sleep(25);}
        }
        using var _=guard;
        // State is reloaded while holding the lock, so updates from another process made since
        // construction are not overwritten.
        State=File.Exists(StatePath)
            ?JsonSerializer.Deserialize<RobotLibraryLocalState>(File.ReadAllBytes(StatePath),Protocol.Json) ?? new(new(),new())
            :new(new(),new());
        update(State);
        string temporary=StatePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            // Writing to a unique temporary file and then moving it over the state file means
            // readers never see a half-written file.
            File.WriteAllBytes(temporary,JsonSerializer.SerializeToUtf8Bytes(State,Protocol.Json));
            File.Move(temporary,StatePath,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}
