/*
 * Declares how the app loads and saves company, client, PEC settings and invoice log data, and how
 * it builds per-date output paths for XML and PDF files.
 */
using System.Text.Json;
using FatturaPA.Core;
using FatturaPA.Pec;
using System.Collections.Generic;
using System;
namespace FatturaPA.Storage
{
  public interface IAppStorage
  {
    Company LoadCompany();
    void SaveCompany(Company c);

    List<Client> LoadClients();
    void SaveClients(List<Client> clients);

    PecSettings LoadPec();
    void SavePec(PecSettings s);

    List<InvoiceLog> LoadInvoices();
    void AppendInvoice(InvoiceLog inv);

    string GetXmlOutputPath(string numero, DateTime data);
    string GetPdfOutputPath(string numero, DateTime data);
  }
}
