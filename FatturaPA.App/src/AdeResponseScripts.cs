/*
 * Builds fixed JavaScript snippets that query and download responses in the open portal session.
 * Each snippet is an async function expression that is invoked immediately and calls a page-side
 * invokeResponse with the VAT, the session key and an API path. Every C# value is embedded as a
 * JSON literal, and ids and file names are also passed through encodeURIComponent before they
 * enter the path. The snippets return status/body objects for the caller to interpret.
 */
using System.Text.Json;

namespace FatturaPA.App;

/// <summary>Script DOM fissi per interrogare e scaricare le risposte nella sessione attiva.</summary>
public static class AdeResponseScripts
{
    /// <summary>
    /// JSON serialization yields a quoted, escaped JavaScript string literal, or null for a null
    /// value.
    /// </summary>
    private static string Lit(object? v) => JsonSerializer.Serialize(v);
    /// <summary>Corpo comune: usa la sessione in memoria senza token in JavaScript.</summary>
    public static string Call(string vat, string token, string body) =>
        "(async()=>{const vat=" + Lit(vat) + ",sessionKey=" + Lit(token) + ";" + body + "})()";
    /// <summary>
    /// A single call asks for up to 999 responses.
    /// </summary>
    public static string List(string vat, string token) => Call(vat, token, "return await invokeResponse(vat,sessionKey,\"/richieste/risposte?limit=999\",null);");
    /// <summary>
    /// A non-200 result comes back as status only. On success, the id is taken from the top level
    /// or else from dettaglioRispostaFile, and files falls back to an empty array when nomiFili is
    /// not an array.
    /// </summary>
    public static string Detail(string vat, string token, string id) => Call(vat, token,
        "const id=" + Lit(id) + ",b=await invokeResponse(vat,sessionKey,\"/richieste/risposte/\"+encodeURIComponent(id),null);if(b.status!==200)return{status:b.status};const p=JSON.parse(b.body),i=p?.dettaglioRispostaFile;" +
        "return{status:200,id:p?.identificativoRichiesta||i?.identificativoRichiesta||null,state:p?.stato||null,files:Array.isArray(i?.nomiFili)?i.nomiFili:[]};");
    public static string RequestXml(string vat, string token, string id, string file) =>
        Call(vat, token, "const id=" + Lit(id) + ",f=" + Lit(file) + ",b=await invokeResponse(vat,sessionKey,\"/richieste/risposte/\"+encodeURIComponent(id)+\"/richiesta?nomeFile=\"+encodeURIComponent(f),null);return{status:b.status,body:b.body};");
    /// <summary>
    /// Unlike the other calls, this one passes an empty object and true as the last two arguments
    /// to invokeResponse.
    /// </summary>
    public static string Download(string vat, string token, string id, string file) =>
        Call(vat, token, "const id=" + Lit(id) + ",f=" + Lit(file) + ",b=await invokeResponse(vat,sessionKey,\"/risposte/download?identificativoRichiesta=\"+encodeURIComponent(id)+\"&nomeFileRichiesta=\"+encodeURIComponent(f),{},true);return{status:b.status,body:b.body};");
}
