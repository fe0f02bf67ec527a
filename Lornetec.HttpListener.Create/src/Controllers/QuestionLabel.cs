/*
 * Carries one label string, required at initialization and fixed afterwards.
 */
namespace Lornetec.HttpListener.Create.Controllers;
using Microsoft.AspNetCore.Mvc;
public sealed class QuestionLabel
{
public required string Label { get; init; }
}
