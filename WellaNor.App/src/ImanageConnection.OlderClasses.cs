/*
 * Each method in this part of ImanageConnection first gets an access token, then calls Client
 * against Server and turns the reply into a result. When the reply is not the expected
 * ImanageSuccess type, it is cast to ImanageFailure and thrown through Failure, with a short
 * phrase naming the attempted action. RetrieveAccess combines the fetched library list with the
 * configured Library and FallbackLibrary, then logs and tracks the outcome. RefreshSignInAsync
 * does not throw on sign-in failures; it records them in SignedInAs or Problem. The class and
 * caption reads resolve the library first when the caller passes none.
 */
using Lornetec.ExceptionHandling;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.Dms.Imanage.CefAuth;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Lornetec.HttpListener.Create.Services;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Rest;
using ImanageDocument = Lornetec.HttpListener.Create.Services.ImanageDocument;
using InitialClass = Lornetec.Dms.Imanage.Rest.DocumentClassInfo;
using Lornetec.WebFrame;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Lornetec.Dms.Imanage.Config;
using Lornetec.Ioc;
using Lornetec.Platform.Windows;
using log4net;
using Newtonsoft.Json.Linq;

namespace WellaNor.App
{
    sealed partial class ImanageConnection : ISystemConnection, IImanageWork
    {
        /// <summary>
        ///     Gathers what the saved library offers.
        /// </summary>
        async Task<ImanageAccess> RetrieveAccess( CancellationToken cancellationToken )
        {
            var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
            var (libraries, customerId) = await GetLibrariesAsync( accessToken, cancellationToken ).ConfigureAwait( false );
            // Access weighs the fetched libraries against the configured Library and
            // FallbackLibrary; any note it returns is logged below as a warning prefixed with
            // Label.
            var access = Access( libraries, Library, FallbackLibrary );

            if( access.Note is { } note )
                Log.Warn( $"{Label}: {note}" );

            // The customer id is passed through Pseudonym.Of instead of being sent raw.
            // configuredSeen is true only when access.Libraries is non-null and has at least one
            // entry.
            Telemetry.Track( TelemetryEvent.Of( "Imanage.Libraries",
                ("libraries", libraries.Count),
                ("configuredSeen", access.Libraries is { Count: > 0 } ),
                ("customer", Pseudonym.Of( customerId )) ) );

            return access;
        }

        async Task RefreshSignInAsync( CancellationToken cancellationToken )
        {
            // Only the two sign-in exceptions below are caught; any other failure, including
            // cancellation, reaches the caller.
            try
            {
                var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
                await VerifySignInAsync( accessToken, cancellationToken ).ConfigureAwait( false );
            }
            catch( ImanageSignedOutException )
            {
                // Clearing SignedInAs marks the connection as signed out without failing the
                // refresh.
                SignedInAs = null;
            }
            catch( ImanageRefusedException refused )
            {
                // A refusal is kept as Problem text instead of being rethrown.
                Problem = refused.Message;
            }
        }

        async Task<IReadOnlyList<ImanageClass>> GetClassesAsync(
            CancellationToken cancellationToken, string? library = null )
        {
            var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
            // A null library is replaced here, so the request and any failure message name the
            // library actually used.
            library = await ResolveLibraryAsync( accessToken, library, cancellationToken ).ConfigureAwait( false );
            var response = await Client.GetClassesAsync( accessToken, Server, library, cancellationToken )
                .ConfigureAwait( false );

            if( response is not ImanageSuccess<InitialClass[]> success )
                throw Failure( "read the library's document classes", (ImanageFailure)response, library );

            var classes = new List<ImanageClass>();
            foreach( var item in success.Result )
            {
                IReadOnlyList<ImanageClass>? subclasses = null;

                // Subclasses are fetched only for classes that require one, with one request per
                // such class, awaited in turn. Other classes keep null for their subclasses.
                if( item.SubclassRequired )
                {
                    var subResponse = await Client.GetSubclassesAsync(
                        accessToken, Server, library, item.Id, cancellationToken ).ConfigureAwait( false );

                    if( subResponse is not ImanageSuccess<InitialClass[]> subSuccess )
                        throw Failure( "read a class's subclasses", (ImanageFailure)subResponse, library );

                    var sub = new List<ImanageClass>();
                    // Subclasses get null for their own subclasses, so the result is at most two
                    // levels deep.
                    sub.AddRange( subSuccess.Result.Select( arg => new ImanageClass(
                        arg.Id,
                        arg.Description,
                        arg.SubclassRequired,
                        arg.RequiredFields,
                        null
                    ) ) );
                    subclasses = new ReadOnlyList<ImanageClass>( sub );
                }

                classes.Add( new ImanageClass( item.Id, item.Description, item.SubclassRequired, item.RequiredFields, subclasses ) );
            }

            return classes;
        }

        async Task<IReadOnlyDictionary<string, string>> GetCaptionsAsync(
            CancellationToken cancellationToken, string? library = null )
        {
            var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
            library = await ResolveLibraryAsync( accessToken, library, cancellationToken ).ConfigureAwait( false );
            // Captions are requested for the current UI culture's LCID, for example 1033 under
            // en-US, so the field names follow the user's language.
            var response = await Client.GetCaptionsAsync( accessToken, Server, library,
                    CultureInfo.CurrentUICulture.LCID, cancellationToken )
                .ConfigureAwait( false );

            if( response is not ImanageSuccess<IReadOnlyDictionary<string, string>> success )
                throw Failure( "read the library's field names", (ImanageFailure)response, library );

            return success.Result;
        }

        async Task DeleteDocumentAsync( string documentId, CancellationToken cancellationToken )
        {
            var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
            // The library comes from the document id through LibraryOf rather than from the saved
            // library.
            var response = await Client.DeleteDocumentAsync( accessToken, Server, LibraryOf( documentId ), documentId,
                    cancellationToken )
                .ConfigureAwait( false );

            // Only an ImanageFailure throws; any other response counts as success and its content
            // is not used.
            if( response is ImanageFailure failure )
                throw Failure( "remove a document", failure );
        }

        async Task<IReadOnlyList<ImanageDocument>> GetRecentDocumentsAsync( string? folderId,
            CancellationToken cancellationToken )
        {
            var accessToken = await AccessToken( cancellationToken ).ConfigureAwait( false );
            var response =
                await Client.GetWorkspaceChildrenAsync( accessToken, Server, folderId, cancellationToken )
                    .ConfigureAwait( false );

            if( response is not ImanageSuccess<WorkspaceChildInfo[]> success )
                throw Failure( "list the recent documents", (ImanageFailure)response );

            // Only children that IsDocument accepts are kept, each built with null as its third
            // argument. ToArray materialises the list before it is returned.
            return success.Result
                .Where( IsDocument )
                .Select( item => new ImanageDocument( item.Id, item.Name, null ) )
                .ToArray();
        }
    }
}
