/*
 * Where a document id is placed: footer, header or end, with NotFirst variants.
 */
namespace Lornetec.HttpListener.Create.Services;

public enum DocIdPlacement
{
    Footer,
    FooterNotFirst,
    End,
    Header,
    HeaderNotFirst,
}
