/*
 * Sends one mail with subject, body and attachment path; implementations dispose asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace FatturaPA.Pec
{
    public interface IPecClient : IAsyncDisposable
    {
        Task SendAsync(string to, string subject, string body, string attachmentPath);
    }
}
