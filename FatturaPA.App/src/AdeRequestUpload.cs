using System.Text.Json;

namespace FatturaPA.App;

/// <summary>Validazione e generazione degli script DOM autorizzati per la sessione attiva.</summary>
public static class AdeRequestUpload
{
    /// <summary>True se <paramref name="url"/> punta alla pagina richiesta esatta.</summary>
    public static bool RequestPage(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) &&
        u.Scheme == Uri.UriSchemeHttps && u.Host.Equals("ivaservizi.agenziaentrate.gov.it", StringComparison.OrdinalIgnoreCase) &&
        u.IsDefaultPort && u.UserInfo.Length == 0 && u.AbsolutePath == "/cons/mass-web/" &&
        u.Fragment.TrimEnd('/') == "#/riepilogo-file/nuova-richiesta";
    /// <summary>Script che compila i campi e le modalità senza avviare l'invio.</summary>
    public static string Prepare(string vat, AdePreparedUpload request) =>
        "(async()=>{const" + " vat=" + JsonSerializer.Serialize(vat) + "," +
        AdeWaitScript.ReadyFunction + @"
const bytes=Uint8Array.from(atob(@B),c=>c.charCodeAt(0));
const file=new File([bytes],@N,{type:""application/zip""});
const fileInput=await wait(()=>document.querySelector(""#upload-input-file""));
const fileTransfer=new DataTransfer();fileTransfer.items.add(file);
fileInput.files=fileTransfer.files;fileInput.dispatchEvent(new Event(""change"",{bubbles:true}));
const byKey=id=>{const search=()=>Array.from(document.querySelectorAll(""[aria-controls],[id],[aria-labelledby]""))
.find(element=>(element.getAttribute(""aria-controls"")||element.id||element.getAttribute(""aria-labelledby"")||"""")===id||
element.closest(`[aria-labelledby=""${CSS.escape(id)}""]`)?.getAttribute(""aria-labelledby"")===id);
return wait(search);};
const toggle=await byKey(""tooltip-riepilogoRicevuti1"");
if(toggle.getAttribute(""aria-checked"")!==""true"")toggle.click();
const detail=await byKey(""tooltip-modalitaRiepilogoRicevuti2"");
if(detail.getAttribute(""aria-checked"")!==""true"")detail.click();
await wait(()=>document.querySelector(""#requestId"")?.value&&document.querySelector(""#requestId"").value===@K?1:null,5000);
})()" .Replace("@B", JsonSerializer.Serialize(Convert.ToBase64String(request.Bytes)))
      .Replace("@N", JsonSerializer.Serialize(request.Name))
      .Replace("@K", JsonSerializer.Serialize(request.Key));
    /// <summary>Script per avviare il submit di una richiesta preparata.</summary>
    public static string Click(string vat, AdePreparedUpload request) =>
        "(async()=>{const vat=" + JsonSerializer.Serialize(vat) + "," +
        AdeWaitScript.ReadyFunction + "const password=await wait(()=>document.querySelector(\"#requestId\")?.value===" + JsonSerializer.Serialize(request.Key) + "&&document.querySelector(\"#inputSubmit\")&&!document.querySelector(\"#inputSubmit\").disabled?document.querySelector(\"#requestId\").value:null,5000);" +
        "await new Promise(resolve=>setTimeout(resolve,750));" +
        "(await wait(()=>document.querySelector(\"#inputSubmit\")&&!document.querySelector(\"#inputSubmit\").disabled?document.querySelector(\"#inputSubmit\"):null)).click();return password})()";
    /// <summary>Script con nonce per rimuovere il solo file appena preparato.</summary>
    public static string ClearUnsent(AdePreparedUpload request) =>
        "try{const key=" + JsonSerializer.Serialize(request.Key) + "+\":\"+(sessionStorage.getItem(\"liquidazione_IVA\")||\"\");" +
        "if(sessionStorage.getItem(\"fileSha256\")===key&&localStorage.getItem(key)==='1'&&sessionStorage.getItem(\"uploadAccepted\")!==\"true\")sessionStorage.removeItem(\"fileName\");}catch(_){}return 0";
}
