/*
 * Immutable record of library names, selected values, a customer, and found or problem text.
 */
namespace WellaNor.App;

internal sealed record ImanageSurvey(
	IReadOnlyList<string> Libraries,
	string Preferred,
	string Library,
	string Customer,
	string Found,
	string Problem);
