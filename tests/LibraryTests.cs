/*
 * Unit tests for the storage layer and the core rules. They cover a JSON round trip of company,
 * clients and invoice log, gapless invoice numbering per year and prefix, parsing of invoice
 * number text, the base-36 transmission file sequence, the fiscal identifier checks and VAT
 * summaries. The storage tests write under Paths.StateDir and TestRoots.Root, so they depend on
 * what is on disk there.
 */
using FatturaPA.Core;
using FatturaPA.Storage;
using Xunit;

namespace FatturaPA.Tests;

public class StorageTests
{
    /// <summary>
    /// Reading TestRoots.Root runs its initialisation before any test body; the value itself is
    /// discarded.
    /// </summary>
    public StorageTests() => _ = TestRoots.Root;

    [Fact]
    public void CompanyClientsAndInvoiceLogSurviveAJsonRoundTrip()
    {
        var storage = new JsonAppStorage();
        storage.SaveCompany(new Company { Denominazione = "Rossi Srl", PartitaIva = "01234567897", RegimeFiscale = "RF01" });
        storage.SaveClients([new Client { Denominazione = "Bianchi Spa", PartitaIva = "12345678903" }]);
        // Assert.Contains below compares with the type's default equality, so the reloaded entry
        // must match this one as that equality defines it.
        var logged = new InvoiceLog("7/2024", 2024, new DateTime(2024, 3, 1), "a.xml", "Bianchi Spa", 122m);
        storage.AppendInvoice(logged);

        Assert.Equal("Rossi Srl", storage.LoadCompany().Denominazione);
        Assert.Equal("12345678903", Assert.Single(storage.LoadClients()).PartitaIva);
        Assert.Contains(logged, storage.LoadInvoices());
        // JsonAppStorage is built with no path, yet the company ends up as company.json under
        // Paths.StateDir.
        Assert.True(File.Exists(Path.Combine(Paths.StateDir, "company.json")));
    }

    [Fact]
    public void InvoiceNumbersAreGaplessAndEachSeriesCountsOnItsOwn()
    {
        var series = new InvoiceNumberSeries(Path.Combine(TestRoots.Root, "series", "numerazione.json"));
        Assert.Equal(1, series.PeekNext(2024));
        // Committing 1 when 1 is next succeeds. Committing 3 would leave 2 unused, and 1 is
        // already taken, so both are refused and the series stays at 2.
        Assert.True(series.Commit(1, 2024));
        Assert.False(series.Commit(3, 2024));
        Assert.False(series.Commit(1, 2024));
        Assert.Equal(2, series.PeekNext(2024));
        // A prefix keeps a count of its own, starting at 1 while the unprefixed series is at 2. It
        // is peeked as "b" and committed as "B", and only "B" is listed afterwards.
        Assert.Equal(1, series.PeekNext(2024, "b"));
        Assert.True(series.Commit(1, 2024, "B"));
        Assert.Equal(new[] { "", "B" }, series.GetKnownPrefixes());
        Assert.Equal(2, series.PeekNext(2024));
    }

    [Theory]
    [InlineData("a-0012/2024 rif", true, "A", 12, 2024)]
    [InlineData("12/2024", true, "", 12, 2024)]
    [InlineData("0/2024", false, "", 0, 0)]
    [InlineData("12/24", false, "", 0, 0)]
    public void InvoiceNumberTextIsParsed(string text, bool ok, string prefix, int number, int year)
    {
        // "a-0012/2024 rif" gives "A", 12 and 2024: the prefix is upper-cased, the zeros dropped
        // and the trailing text ignored. "0/2024" fails on number zero and "12/24" on a two-digit
        // year, and each failure leaves ("", 0, 0) in the outputs.
        Assert.Equal(ok, InvoiceNumberSeries.TryParse(text, out var p, out var n, out var y));
        Assert.Equal((prefix, number, year), (p, n, y));
    }

    [Fact]
    public void TransmissionSequenceStaysInItsBase36RangeAndSkipsNamesAlreadyWritten()
    {
        var first = TransmissionFileSequence.Next();
        var second = TransmissionFileSequence.Next();
        Assert.Matches("^W[0-9A-Z]{4}$", first);
        // Two calls in a row give consecutive base-36 values, W followed by four digits.
        Assert.Equal(Base36(first) + 1, Base36(second));

        // With the state lost, an output file named IT<vat>_<value> still holds its value. The state is set aside and
        // put back after, so the program's later files (foreign and reverse-charge ones too) never take a used name.
        var (state, guards, aside) = (Path.Combine(Paths.StateDir, "transmission_sequence.json"), Path.Combine(Paths.StateDir, "transmission-sequence-backups"), Path.Combine(TestRoots.Root, "sequence-" + Guid.NewGuid().ToString("N")));
        // The counter file and the transmission-sequence-backups folder are moved aside, so Next
        // has only the files already written to go by.
        File.Move(state, aside + ".json");
        Directory.Move(guards, aside);
        // A file named with WZZZY makes Next move past it to WZZZZ, the last four-digit value. The
        // call after that has nothing left and throws InvalidOperationException.
        var written = Path.Combine(Paths.OutDir(2024), "IT01234567897_WZZZY.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(written)!);
        File.WriteAllText(written, "<x/>");
        Assert.Equal("WZZZZ", TransmissionFileSequence.Next());
        Assert.Throws<InvalidOperationException>(() => TransmissionFileSequence.Next());
        // The written file and the state the two calls recreated are removed, then the set-aside
        // copies are moved back.
        File.Delete(written);
        File.Delete(state);
        Directory.Delete(guards, true);
        File.Move(aside + ".json", state);
        Directory.Move(aside, guards);
    }

    /// <summary>
    /// Reads a value in base 36 with digits 0-9 then A-Z: "W0001" is 32 × 36^4 + 1 = 53747713.
    /// </summary>
    private static int Base36(string value) => value.Aggregate(0, (n, c) => n * 36 + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(c));
}

public class CoreRuleTests
{
    [Theory]
    [InlineData("01234567897", null)]
    [InlineData("01234567890", "Partita IVA control digit is invalid.")]
    [InlineData("IT01234567897", "Partita IVA must not include the IT prefix.")]
    public void VatNumberCheckDigit(string vat, string? error) => Assert.Equal(error, FiscalIdentifierValidator.PartitaIvaError(vat));

    [Theory]
    [InlineData("RSSMRA85T10A562S", null)]
    [InlineData("RSSMRA85T10A562T", "Codice Fiscale control letter is invalid.")]
    [InlineData("RSSMRA85B30A562S", "Codice Fiscale contains an impossible birth date.")]
    public void FiscalCodeCheckLetter(string code, string? error) => Assert.Equal(error, FiscalIdentifierValidator.CodiceFiscaleError(code));

    [Fact]
    public void AClientNeedsAFiscalIdentifier()
    {
        // A client with only a name yields exactly one issue, and it is on the CodiceFiscale
        // field.
        var issue = Assert.Single(FiscalIdentifierValidator.Validate(new Client { Denominazione = "Bianchi Spa" }));
        Assert.Equal("CodiceFiscale", issue.Field);
    }

    [Fact]
    public void TwoLinesAtTwoRatesGiveOneVatSummaryEach()
    {
        var invoice = new FatturaData
        {
            Linee =
            {
                new Linea { Numero = 1, Descrizione = "Consulenza", Quantita = 2, PrezzoUnitario = 100m, AliquotaIva = 22m },
                new Linea { Numero = 2, Descrizione = "Libro", Quantita = 3, PrezzoUnitario = 10.005m, AliquotaIva = 4m },
            }
        };

        // 2 × 100 = 200 at 22% gives 44. 3 × 10.005 = 30.015 rounds to 30.02, and 4% of it is
        // 1.2008, which becomes 1.20. The totals are 230.02 + 45.20 = 275.22, and NetPayable
        // equals that total for these lines.
        var summaries = invoice.VatSummaries();
        Assert.Equal(new VatSummary(22m, "", 200m, 44m, ""), summaries[0]);
        Assert.Equal(new VatSummary(4m, "", 30.02m, 1.20m, ""), summaries[1]);
        Assert.Equal(230.02m, invoice.TotaleImponibile);
        Assert.Equal(45.20m, invoice.TotaleIva);
        Assert.Equal(275.22m, invoice.Totale);
        Assert.Equal(275.22m, invoice.NetPayable);
    }

    [Fact]
    public void VatOfASummaryIsTakenOnItsTaxableTotal()
    {
        var invoice = new FatturaData();
        // Six lines at 1.15 give 6.90 taxable, and 22% of it is 1.518, which becomes 1.52.
        // Rounding each line's 0.253 to 0.25 first would give 1.50, so the VAT is taken once on
        // the summary's total.
        for (var n = 1; n <= 6; n++) invoice.Linee.Add(new Linea { Numero = n, Descrizione = "Penna", Quantita = 1, PrezzoUnitario = 1.15m, AliquotaIva = 22m });
        Assert.Equal(new VatSummary(22m, "", 6.90m, 1.52m, ""), Assert.Single(invoice.VatSummaries()));
    }
}
