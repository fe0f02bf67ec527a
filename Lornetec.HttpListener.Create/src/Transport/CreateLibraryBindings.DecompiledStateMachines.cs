/*
 * Async state machines that drive each operation of the firm operations class. Each struct holds
 * its owner, request and cancellation token, starts one awaited call on the owner's tools, the
 * firm settings object or the host app, and completes its AsyncTaskMethodBuilder<object> with that
 * call's result or with the exception it threw. MoveNext follows one state convention throughout:
 * -1 while running, 0 (or 1 in the submit machine) while suspended on the stored awaiter, and -2
 * once finished. Every await uses ConfigureAwait(false), so continuations run without the captured
 * context. Submit and approve also record telemetry through Track, while approve, reject and
 * withdraw report through Reviewed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    private sealed partial class FirmOperations
    {
        internal partial struct PlaceholderStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Hands the boxed copy of this struct to Builder, so later resumptions run on that
            /// copy and not on the original value the caller holds.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Builder is the only state this method touches; nothing else in the machine
                // changes here.
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Submits a template for publishing or retirement, chosen by request.Action, then records
        /// a "Template.Submitted" event and returns the SubmissionResult as an object.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct SubmitMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Resume point: 0 means suspended on the retire call, 1 on the publish call, -1
            /// running and -2 finished; any other value starts the work from the top.
            /// </summary>
            public int state;

            /// <summary>
            /// Completes the Task&lt;object&gt; handed to the caller, either with the submission
            /// result or with the exception caught in MoveNext.
            /// </summary>
            public AsyncTaskMethodBuilder<object> builder;

            /// <summary>
            /// Gives access to Owner, whose tools, authoring step and Track are all reached through
            /// this reference.
            /// </summary>
            public FirmOperations owner;

            public SubmitRequest request;

            public CancellationToken cancellationToken;

            /// <summary>
            /// Holds the pending awaiter while suspended, so both the retire and publish paths
            /// resume through this one field.
            /// </summary>
            private ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // Reads state once so this call's branch stays fixed even though the field is
                // overwritten below.
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter submitAwaiter;
                    // Both suspension points share the same resume code because both calls produce
                    // the same awaiter type.
                    if (currentState == 0 || currentState == 1)
                    {
                        submitAwaiter = awaiter;
                        // Clears the stored awaiter before continuing, so the struct no longer
                        // keeps the finished task alive.
                        awaiter = default;
                        state = -1;
                    }
                    else
                    {
                        // Runs on each fresh start before the action is checked, so an exception
                        // from it faults the task even when the action is invalid.
                        operations.Owner.Authoring();
                        // String == is an ordinal, case-sensitive comparison: "Retire" or "retire
                        // " does not match and ends in the Rejected error below.
                        if (request.Action == "retire")
                        {
                            // The cancellation token goes second here, ahead of SupersededBy and
                            // Notes, which differs from the usual trailing position.
                            submitAwaiter = operations.Owner._tools.SubmitRetireAsync(request.Id, cancellationToken, request.SupersededBy, request.Notes).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                            // When the call has already completed, the machine skips suspension
                            // and falls straight through to GetResult.
                            if (!submitAwaiter.IsCompleted)
                            {
                                // State and awaiter are stored before AwaitUnsafeOnCompleted
                                // because the continuation may run on another thread at once and
                                // must find the resume point already set.
                                state = 0;
                                awaiter = submitAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref submitAwaiter, ref this);
                                return;
                            }
                        }
                        else if (request.Action == "publish")
                        {
                            // Publish passes MustUpdate, Notes and GateReason; the gate reason is
                            // not forwarded on the retire path.
                            submitAwaiter = operations.Owner._tools.SubmitPublishAsync(request.Id, cancellationToken, request.MustUpdate, request.Notes, request.GateReason).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                            if (!submitAwaiter.IsCompleted)
                            {
                                state = 1;
                                awaiter = submitAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref submitAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // Thrown inside the try, so it reaches the caller as a faulted task
                            // and not as an exception from MoveNext. With Action "update" the
                            // message reads "A submission publishes or retires, not 'update'."; a
                            // null Action concatenates as an empty string.
                            throw new Rejected(new CreateError
                            {
                                Code = "requestInvalid",
                                Message = "A submission publishes or retires, not '" + request.Action + "'."
                            });
                        }
                    }
                    // GetResult rethrows any failure or cancellation of the awaited call, which
                    // the catch below turns into a faulted task.
                    SubmissionResult submitted = submitAwaiter.GetResult();
                    // The action comes from the returned result and not from the request. The
                    // flags only record presence: mustUpdate is true when MustUpdate is non-null,
                    // and notes is true unless Notes is null, empty or whitespace, so "  " gives
                    // false.
                    operations.Owner.Track("Template.Submitted", ("kind", (object)KindOf(submitted.Kind)), ("action", submitted.Action), ("mustUpdate", request.MustUpdate != null), ("notes", !string.IsNullOrWhiteSpace(request.Notes)));
                    result = submitted;
                }
                catch (Exception exception)
                {
                    // Marks the machine finished before faulting the builder, so it is never
                    // resumed again.
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                // Success and failure both end in state -2; only the builder call differs.
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Approves a pending submission, reports it through Reviewed with "approved", then records
        /// either a published or a retired event based on the result's action.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct ApproveStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 means suspended on the approve call; any other value starts a fresh call.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// Supplies the template and submission ids that identify what is being approved.
            /// </summary>
            public SubmissionRef request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter approveAwaiter;
                    // Any state except 0, including the initial one, issues the approve call.
                    if (currentState != 0)
                    {
                        // Only the ids and the token are sent; approval carries no reason or
                        // notes.
                        approveAwaiter = operations.Owner._tools.ApproveAsync(request.TemplateId, request.SubmissionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!approveAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = approveAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref approveAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running again.
                        approveAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    // A failed approval throws here, before Reviewed or Track can run.
                    SubmissionResult submissionResult = approveAwaiter.GetResult();
                    // The value Reviewed returns is discarded here; this machine's result is the
                    // raw SubmissionResult.
                    operations.Owner.Reviewed(submissionResult, "approved");
                    // Any action other than exactly "publish" is recorded as a retirement,
                    // including an unexpected or null action.
                    if (submissionResult.Action == "publish")
                    {
                        // A null Version looks up version 0. Find runs twice, once for each flag;
                        // if it returns null, the ?. chain makes both mustUpdate and notes false.
                        operations.Owner.Track("Template.Published", ("kind", (object)KindOf(submissionResult.Kind)), ("version", submissionResult.Version), ("mustUpdate", operations.Owner.Templates.Find(submissionResult.TemplateId, submissionResult.Version ?? 0)?.MustUpdate != null), ("notes", operations.Owner.Templates.Find(submissionResult.TemplateId, submissionResult.Version ?? 0)?.Published?.Notes != null), ("approved", true));
                    }
                    else
                    {
                        // superseded is true when the template store reports a superseding
                        // template for this template id.
                        operations.Owner.Track("Template.Retired", ("superseded", operations.Owner.Templates.SupersededBy(submissionResult.TemplateId) != null), ("approved", true));
                    }
                    // Hands back the SubmissionResult itself, not the value from Reviewed, which
                    // is where this machine differs from reject and withdraw.
                    result = submissionResult;
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Rejects a submission with the request's reason and returns whatever Reviewed produces
        /// for the "rejected" outcome. No Track event is recorded.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct RejectMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// Carries the template id, submission id and reason sent to the reject call.
            /// </summary>
            public RejectRequest request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter rejectAwaiter;
                    // Any state except 0 starts the reject call; 0 resumes it.
                    if (currentState != 0)
                    {
                        // The reason is passed before the cancellation token, following the
                        // parameter order of RejectAsync.
                        rejectAwaiter = operations.Owner._tools.RejectAsync(request.TemplateId, request.SubmissionId, request.Reason, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!rejectAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = rejectAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref rejectAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        rejectAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    SubmissionResult submissionResult = rejectAwaiter.GetResult();
                    // The result handed to the caller is what Reviewed returns, so any change to
                    // Reviewed's return value changes what callers of reject receive.
                    result = operations.Owner.Reviewed(submissionResult, "rejected");
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Withdraws a submission through the tools' WithdrawAsync and returns what Reviewed
        /// produces for the "withdrawn" outcome. It records no telemetry.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct ApproveMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// Uses the same template and submission id pair as approval, with no reason attached.
            /// </summary>
            public SubmissionRef request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<SubmissionResult>.ConfiguredTaskAwaiter withdrawAwaiter;
                    // Any state except 0 issues the withdraw call; 0 resumes it.
                    if (currentState != 0)
                    {
                        // Only the ids and the token reach the withdraw call.
                        withdrawAwaiter = operations.Owner._tools.WithdrawAsync(request.TemplateId, request.SubmissionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!withdrawAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = withdrawAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref withdrawAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        withdrawAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    SubmissionResult submissionResult = withdrawAwaiter.GetResult();
                    // As with reject, the caller receives Reviewed's return value and not the raw
                    // SubmissionResult.
                    result = operations.Owner.Reviewed(submissionResult, "withdrawn");
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Reads the firm settings listing from Owner.Firm() and returns it unchanged as an object.
        /// There is no request, no telemetry and no post-processing.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct ClauseOverviewsMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 means suspended on the read; other values start a fresh read.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            public CancellationToken cancellationToken;

            /// <summary>
            /// Its awaiter yields a FirmSettingsListing, which becomes the task's result.
            /// </summary>
            private ConfiguredTaskAwaitable<FirmSettingsListing>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<FirmSettingsListing>.ConfiguredTaskAwaiter readAwaiter;
                    if (currentState != 0)
                    {
                        // Firm() is called anew on each fresh start, so the read uses whatever
                        // firm object Owner returns at that moment.
                        readAwaiter = operations.Owner.Firm().ReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!readAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = readAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref readAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        readAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    // The listing is stored as object; any exception from the read is caught below
                    // instead.
                    result = readAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Sends a firm settings document to Owner.Firm().CheckAsync and returns the resulting
        /// FirmSettingsCheck as an object, without changing it.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct CheckFirmSettingsStateMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// The document being checked, passed through to CheckAsync as it is.
            /// </summary>
            public FirmSettingsDocument request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<FirmSettingsCheck>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<FirmSettingsCheck>.ConfiguredTaskAwaiter checkAwaiter;
                    // Any state except 0 starts the check; 0 resumes after it.
                    if (currentState != 0)
                    {
                        checkAwaiter = operations.Owner.Firm().CheckAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!checkAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = checkAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref checkAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        checkAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    // A failed check surfaces as a faulted task through the catch, not as a check
                    // result.
                    result = checkAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Passes a matter source to Owner.DiscoverAsync and returns its result unchanged. The
        /// awaited task already yields object, so nothing is converted.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct AddFirmMatterSourceMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// The matter source that is forwarded to DiscoverAsync.
            /// </summary>
            public FirmMatterSource request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter discoverAwaiter;
                    // Any state except 0 starts discovery; 0 resumes it.
                    if (currentState != 0)
                    {
                        discoverAwaiter = operations.Owner.DiscoverAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!discoverAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = discoverAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref discoverAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        discoverAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    // The object from DiscoverAsync becomes the task's result as it is.
                    result = discoverAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Passes a matter source to Owner.PreviewAsync and returns its object result unchanged. It
        /// has the same shape as the discovery machine but calls the preview method.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct PreviewStateMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// The matter source to preview, forwarded as it is.
            /// </summary>
            public FirmMatterSource request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter previewAwaiter;
                    // Any state except 0 starts the preview; 0 resumes it.
                    if (currentState != 0)
                    {
                        previewAwaiter = operations.Owner.PreviewAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!previewAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = previewAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref previewAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        previewAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    result = previewAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Unpacks a search request into its source and term, calls Owner.PreviewSearchAsync and
        /// returns the object result unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct PreviewSearchStateMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmOperations owner;

            /// <summary>
            /// Supplies Source and Term, which are read only once, when the call starts.
            /// </summary>
            public MatterSourceSearch request;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<object>.ConfiguredTaskAwaiter searchAwaiter;
                    if (currentState != 0)
                    {
                        // Source is passed first and Term second; the request object itself is not
                        // forwarded.
                        searchAwaiter = operations.Owner.PreviewSearchAsync(request.Source, request.Term, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                        if (!searchAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = searchAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref searchAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: takes the stored awaiter, clears the field and marks the
                        // machine running.
                        searchAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                    }
                    result = searchAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Signs in to a firm through the host's app actions and returns a FirmSignIn. When the
        /// request or the app is missing, or the app returns null, it reports a Problem message
        /// instead of throwing.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct ConnectFirmMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            public FirmConnection request;

            /// <summary>
            /// This machine reaches the app through the owner's host field, not through Owner as
            /// the other machines do.
            /// </summary>
            public FirmOperations owner;

            public CancellationToken cancellationToken;

            private ConfiguredTaskAwaitable<FirmSignIn>.ConfiguredTaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FirmOperations operations = owner;
                object result;
                try
                {
                    ConfiguredTaskAwaitable<FirmSignIn>.ConfiguredTaskAwaiter signInAwaiter;
                    if (currentState != 0)
                    {
                        // A null request short-circuits before host.App is read, so a null request
                        // and a missing app both lead to the same problem result.
                        IAppActions appActions = request is not null ? operations.host.App : null;
                        if (appActions is null)
                        {
                            // Completes without any await: the result falls through to SetResult
                            // with the machine in state -1 and then -2.
                            result = new FirmSignIn { Problem = "This needs the Lornetec Create app on your computer." };
                        }
                        else
                        {
                            // The whole connection request and the token are passed to the app's
                            // sign-in call.
                            signInAwaiter = appActions.SignInToUnpublishedAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                            if (!signInAwaiter.IsCompleted)
                            {
                                state = 0;
                                awaiter = signInAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref signInAwaiter, ref this);
                                return;
                            }
                            // The synchronous completion path also goes through SignedIn, so a
                            // null from the app gets the same substitute on both paths.
                            result = SignedIn(signInAwaiter);
                        }
                    }
                    else
                    {
                        signInAwaiter = awaiter;
                        awaiter = default;
                        state = -1;
                        // Resume path: restores and clears the awaiter, then builds the result
                        // through SignedIn exactly as the synchronous path does.
                        result = SignedIn(signInAwaiter);
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Unwraps the sign-in result and replaces a null with a new FirmSignIn that carries a
            /// Problem message, so callers get a non-null object whenever the call itself does not
            /// throw.
            /// </summary>
            private static FirmSignIn SignedIn(ConfiguredTaskAwaitable<FirmSignIn>.ConfiguredTaskAwaiter signInAwaiter)
            {
                // GetResult rethrows any failure of the sign-in call; that exception reaches the
                // caller through the catch in MoveNext.
                FirmSignIn signIn = signInAwaiter.GetResult();
                if (signIn is null)
                {
                    signIn = new FirmSignIn();
                    signIn.Problem = "Give where it is first.";
                }
                return signIn;
            }

            /// <summary>
            /// Same forwarding to the builder as in the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct PublishStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Resume point shared by the three awaiters declared below.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder<object> builder;

            /// <summary>
            /// The owning operations object, held under this name rather than owner as in the other
            /// machines.
            /// </summary>
            public FirmOperations host2;

            /// <summary>
            /// The publish request carried through every await of this machine.
            /// </summary>
            public FirmPublishRequest request;

            public CancellationToken cancellationToken;

            /// <summary>
            /// Kept as a field rather than a local so the list survives a suspension between
            /// awaits.
            /// </summary>
            private IReadOnlyList<string> Options;

            /// <summary>
            /// A second list that is also kept across suspensions.
            /// </summary>
            private IReadOnlyList<string> Choices;

            /// <summary>
            /// Awaiter for a call that yields a pair of string lists; it is a separate field
            /// because each awaited result type needs its own awaiter type.
            /// </summary>
            private ConfiguredTaskAwaitable<(IReadOnlyList<string>, IReadOnlyList<string>)>.ConfiguredTaskAwaiter liveChecksAwaiter;

            /// <summary>
            /// Awaiter for a firm settings check, the same result type returned by the check
            /// machine.
            /// </summary>
            private ConfiguredTaskAwaitable<FirmSettingsCheck>.ConfiguredTaskAwaiter checkAwaiter;

            /// <summary>
            /// Awaiter for the call that yields a FirmSettingsPublished result.
            /// </summary>
            private ConfiguredTaskAwaitable<FirmSettingsPublished>.ConfiguredTaskAwaiter publishAwaiter;
        }
    }
}
