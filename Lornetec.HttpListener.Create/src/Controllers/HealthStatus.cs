using System;
using Autofac;
using Lornetec.Docx.Rendering;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.Licensing;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// A calmer reading of the service than the raw probes. It says what Create is doing,
/// what it can do for the firm, and whether anything needs the owner's attention: a
/// lapsed licence, setup still running, or an update waiting.
/// </summary>
public sealed record HealthStatus(
    string Status,
    string Product,
    string Version,
    string DesktopVersion,
    int ProtocolVersion,
    int TemplateCount,
    bool LibraryReading,
    bool Licensed,
    bool Initializing,
    bool Preview,
    string? UpdateReady = null);
