/*
 * Contracts for turning a model into error messages and for producing invoice XML or PDF.
 */
namespace FatturaPA.Core;

public interface IValidator<in T>
{
    List<string> Validate(T model);
}

public interface IXmlGenerator
{
    System.Xml.Linq.XDocument Create(FatturaData fattura);
}

public interface IPdfGenerator
{
    void Generate(FatturaData fattura, string pdfPath);
}
