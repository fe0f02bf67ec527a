/*
 * Declares the JSON shapes for laid-out marks, pages, paragraphs and page-range references as
 * interfaces. Newtonsoft.Json maps each property to a camelCase key through JsonProperty. With
 * NullValueHandling.Ignore, null references are left out on write and JSON nulls are skipped on
 * read. The double members can never be null, so they are always written.
 */
#nullable disable
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;
public interface ILaidMark
{
    [Newtonsoft.Json.JsonProperty("boxes", NullValueHandling=NullValueHandling.Ignore)] List<IMarkBox> Boxes {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("item", NullValueHandling=NullValueHandling.Ignore)] string Item {get; set;}
    [Newtonsoft.Json.JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)] string Kind {get; set;}
    [Newtonsoft.Json.JsonProperty("words", NullValueHandling=NullValueHandling.Ignore)] string Words {get; set;}
}

public interface ILaidPage
{
    [Newtonsoft.Json.JsonProperty("height", NullValueHandling=NullValueHandling.Ignore)] double Height {get; set;}
    /// <summary>
    /// Sizes, numbers and indexes in these shapes are double, so a JSON 3 reads back as 3.0 and a
    /// fractional value passes through unchanged. An unset Number is written as 0, not omitted.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("number", NullValueHandling=NullValueHandling.Ignore)] double Number {get; set;}
    [Newtonsoft.Json.JsonProperty("svg", NullValueHandling=NullValueHandling.Ignore)] string Svg {get; set;}
    [Newtonsoft.Json.JsonProperty("width", NullValueHandling=NullValueHandling.Ignore)] double Width {get; set;}
}

public interface ILaidParagraph
{
    [Newtonsoft.Json.JsonProperty("index", NullValueHandling=NullValueHandling.Ignore)] double Index {get; set;}
    [Newtonsoft.Json.JsonProperty("lines", NullValueHandling=NullValueHandling.Ignore)] List<ILaidLine> Lines {get; set;}
    [Newtonsoft.Json.JsonProperty("text", NullValueHandling=NullValueHandling.Ignore)] string Text {get; set;}
    [Newtonsoft.Json.JsonProperty("typed", NullValueHandling=NullValueHandling.Ignore)] List<ITypedSpan> Typed {get; set;}
}

public interface ILayoutPagesRef
{
    [Newtonsoft.Json.JsonProperty("count", NullValueHandling=NullValueHandling.Ignore)] double Count {get; set;}
    [Newtonsoft.Json.JsonProperty("from", NullValueHandling=NullValueHandling.Ignore)] double From {get; set;}
    [Newtonsoft.Json.JsonProperty("layoutId", NullValueHandling=NullValueHandling.Ignore)] string LayoutId {get; set;}
}
