namespace FatturaPA.App;

/// <summary>What the user chose in the request history dialog.</summary>
internal enum HistoryChoice { None, Create, OpenExisting, Cancel }

/// <summary>A response of the AdE portal followed by the program, stored under responses/.</summary>
public sealed class AdeTrackedResponse
{
    public string Id { get; set; } = string.Empty;
    public AdeDownloadPlan Plan { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>Script pieces shared by the portal scripts.</summary>
public static class AdeWaitScript
{
    /// <summary>Continues a const declaration with wait(f): resolves with the first truthy value of f, polling for up to 30 seconds.</summary>
    public const string ReadyFunction = "wait=(f,t=30000)=>new Promise((resolve,reject)=>{const start=Date.now();(function poll(){let v=null;try{v=f();}catch(e){}if(v)return resolve(v);if(Date.now()-start>t)return reject(new Error(\"timeout\"));setTimeout(poll,250);})();});";
}

/// <summary>Scripts run in the portal page of the download host.</summary>
public static class AdeDownloadHost
{
    /// <summary>Returns the address of the page the user opened.</summary>
    public const string Script = "location.href";
}

/// <summary>Dialog listing the prepared requests and cleaning them up.</summary>
internal sealed class AdeRequestBrokerDialog : Form
{
    public AdeRequestBrokerDialog() => throw new NotImplementedException();
}
