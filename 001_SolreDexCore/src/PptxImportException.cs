/*
 * Exception type that carries only a message about a PPTX import.
 */
namespace SolreDex.Core;

public sealed class PptxImportException : Exception
{
    public PptxImportException(string message) : base(message)
    {
    }
}
