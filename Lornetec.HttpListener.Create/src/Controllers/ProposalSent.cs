/*
 * Declares a small immutable value that carries one string identifier.
 */
using Microsoft.AspNetCore.Mvc;
using Lornetec.Docx.Format;

using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using System.Text.Json.Serialization;

using Lornetec.HttpListener.Create.Configuration;
using System.Text.Json;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// As a positional record, it has an init-only Id, a matching constructor, and equality that
/// compares Id values.
/// </summary>
public sealed record ProposalSent(string Id);
