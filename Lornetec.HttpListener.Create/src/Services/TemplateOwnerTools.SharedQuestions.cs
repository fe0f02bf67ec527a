/*
 * Gathers the plain fields from the forms of every migration record in the draft state and groups
 * them by field id, so a question asked by two or more drafts can be settled once. Records are
 * loaded first and handed to the workspace, drafts are visited in ordinal id order, and any draft
 * whose form reads as null is skipped. Each shared id becomes one entry listing every asking
 * draft's own label, type, binding and options, plus the latest decision any of those drafts
 * recorded on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services
{
    public sealed partial class TemplateOwnerTools
    {
        /// <summary>
        /// The questions more than one draft asks: every plain field id found
        /// in two or more drafts' forms, with each draft that asks it and the
        /// latest decision any of them made on it.
        /// </summary>
        public async Task<MigrationSharedQuestions> SharedQuestionsAsync(MigrationWorkspace workspace, CancellationToken cancellationToken = default)
        {
            // A problem loading the records is not thrown here; it goes back to the caller in the
            // result's Problem.
            var (stored, problem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
            workspace.Records = stored;

            var byField = new Dictionary<string, List<(string TemplateId, Template Form, TemplateField Field, MigrationRecord Record)>>(StringComparer.Ordinal);
            // Sorting ids ordinally puts the draft with the lowest id first in each field's list,
            // and that draft's label later orders the questions.
            foreach (var (templateId, record) in stored.Where(record => record.Value.State == "draft").OrderBy(record => record.Key, StringComparer.Ordinal))
            {
                var form = ReadDraftForm(templateId);
                if (form is null)
                    continue;

                // Only fields with no child fields and no Compute count, since those are the
                // questions someone answers directly.
                foreach (var field in form.Fields.Where(field => field.Fields.Count == 0 && field.Compute is null))
                {
                    // Ids compare ordinally, so "Name" and "name" would be two separate questions.
                    if (!byField.TryGetValue(field.Id, out var drafts))
                        byField[field.Id] = drafts = [];
                    drafts.Add((templateId, form, field, record));
                }
            }

            return new MigrationSharedQuestions
            {
                Questions =
                [
                    .. byField
                        .Where(question => question.Value.Count > 1)
                        .OrderBy(question => question.Value[0].Field.Label, StringComparer.CurrentCultureIgnoreCase)
                        .Select(question =>
                        {
                            // MaxBy keeps the decision made latest among all of these drafts'
                            // decisions on this field, e.g. draft a deciding at 09:00 and draft b
                            // at 10:30 gives b's; with no decisions it is null and Decision stays
                            // null.
                            var decision = question.Value
                                .SelectMany(draft => draft.Record.Decided)
                                .Where(decided => decided.Field == question.Key)
                                .MaxBy(decided => decided.Made.At);

                            // Each draft's Decided flag says only whether that draft itself
                            // recorded a decision, whichever decision is shown.
                            return new MigrationSharedQuestion
                            {
                                Field = question.Key,
                                Drafts =
                                [
                                    .. question.Value.Select(draft => new MigrationSharedDraft
                                    {
                                        TemplateId = draft.TemplateId,
                                        Name = draft.Form.Name,
                                        Label = draft.Field.Label,
                                        Type = draft.Field.Type,
                                        Binding = draft.Field.Binding,
                                        Options = draft.Field.Options,
                                        Decided = draft.Record.Decided.Any(decided => decided.Field == question.Key),
                                    }),
                                ],
                                Decision = decision is null ? null : new MigrationDecisionView
                                {
                                    Label = decision.Label,
                                    Type = decision.Type,
                                    Binding = decision.Binding,
                                    Options = decision.Options,
                                    By = decision.Made.By,
                                    At = decision.Made.At,
                                },
                            };
                        }),
                ],
                FilledFrom = Bindings.Offered(),
                Problem = problem,
            };
        }
    }
}
