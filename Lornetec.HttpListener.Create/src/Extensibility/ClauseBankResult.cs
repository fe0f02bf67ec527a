namespace Lornetec.HttpListener.Create.Extensibility;
