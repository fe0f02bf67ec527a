namespace Lornetec.HttpListener.Create.Configuration;
