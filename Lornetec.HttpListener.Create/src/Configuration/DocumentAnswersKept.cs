namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Which of a document's answers are kept with it.</summary>
internal enum DocumentAnswersKept
{
    /// <summary>
    /// Members match the DocumentAnswers_All, _Printed and _None strings by name.
    /// </summary>
    All,
    Printed,
    None
}
