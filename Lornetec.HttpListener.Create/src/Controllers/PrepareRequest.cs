using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Lornetec.HttpListener.Create.Services;
namespace Lornetec.HttpListener.Create.Controllers;
/// <summary>
/// Request body for a prepare call. WordFileBase64 is required, so a body without it fails binding.
/// Importer and NewQuestions may be left out.
/// </summary>
public sealed class PrepareRequest
{
///<summary>The Word file as base64 - what Create's API sends, so the shared client shape holds here too.</summary>
public required string WordFileBase64 { get; init; }
///<summary>Which importer produced questions.json ("word" or "fluent").</summary>
public string? Importer { get; init; }
///<summary>Questions with Create's identity attached at the door - the hosted desktop's banked additions; null for every direct request.</summary>
public IReadOnlyList<NewQuestion>? NewQuestions { get; init; }
}
