namespace Lornetec.HttpListener.Create.Models;

/// <summary>A structured error returned with a 4xx response.</summary>
public sealed class CreateError
{
    /// <summary>A stable code the client switches on; see <see cref="CreateErrorCodes" />.</summary>
    public required string Code { get; init; }

    /// <summary>A message safe to show to a drafter.</summary>
    public required string Message { get; init; }
}

/// <summary>
/// The stable code set for <see cref="CreateError.Code" />.
/// </summary>
public static class CreateErrorCodes
{
    /// <summary>
    /// Every code in the set, in alphabetical order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        "alreadyDecided", "answersInvalid", "appFault", "appUnavailable", "approvalRequired",
        "clauseClash", "clauseMissing", "clauseNotFound", "companionNotDeclared",
        "companionQuestionsUnanswered", "compareUnavailable", "datesInvalid", "docIdOff",
        "docIdUnavailable", "documentHasNoAnswers", "documentUnknown", "draftExists",
        "draftIncomplete", "dmsUnreachable", "draftInvalid", "draftNotFound", "draftNotInLibrary", "earlierDocumentHasNoAnswers",
        "earlierDocumentUnreadable", "eventInvalid", "favouritesInvalid", "favouritesNotSaved",
        "fieldNotFound", "filingFailed", "firmLogOff", "firmLogUnreadable", "firmSettingsChanged",
        "firmSettingsUnreadable", "firmSettingsVersionNotFound", "fixtureNameInvalid", "folderFailed", "folderUnreadable",
        "fourEyesOff", "idTaken", "importerUnknown", "invalidDocId", "invalidDocument",
        "invalidLabel", "libraryNotFound", "libraryNotHere", "libraryReading", "libraryRefused",
        "libraryUnlisted", "libraryWriteFailed", "migrationCheckUnknown", "migrationReasonMissing", "migrationSourceGone",
        "migrationStateInvalid", "migrationUnsupported", "mustUpdateFirstVersion",
        "mustUpdateNotClause", "mustUpdateReason", "nameMissing", "noLibrary", "notAPosition",
        "notFiledCopy", "notInDms", "notLicensed", "notOpenableInWord", "notYours", "originRefused",
        "otherSession", "ownSubmission", "peopleKindUnknown", "positionsOffered",
        "productKeyMissing", "profileNeeded", "proposalKindUnknown", "proposalNotFound",
        "proposalNotSent", "proposalsNoAccess", "proposalsOff", "publishRefused", "questionInRules",
        "reasonRequired", "regionNotFound", "requestInvalid", "seedNotFound", "seedNotNew",
        "selectionEmpty", "selectionTooLong", "selectionUnreadable", "settingsUnavailable", "signedOut",
        "signInShowing", "signInToSubmit", "signInUnavailable", "splitInvalid", "splitUnknown",
        "submissionIncomplete", "submissionNotFound", "submissionNotReturned", "submissionPending",
        "submissionStale", "successorInvalid", "templateIdInvalid", "templateNeedsNewerCreate",
        "templateNotFound", "templateVersionNotFound", "tokenRequired", "trackedChanges",
        "unknownSession", "wordingNotFound", "wordingTooShort", "wordTemplateUnreadable"
    ];
}
