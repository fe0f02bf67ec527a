namespace Lornetec.Dms.Windows.Imanage;

/// <summary>The titles the iManage dialogs show.</summary>
public sealed record ImanageDialogStrings(string SaveTitle, string ChooseDocument, string SaveNewVersion, string ChooseFolder);
