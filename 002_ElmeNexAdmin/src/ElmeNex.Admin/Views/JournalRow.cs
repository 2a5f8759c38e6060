/*
 * Holds one journal entry as preformatted strings and one flag, compared by value.
 */
namespace ElmeNex.Admin.Views;

public sealed record JournalRow(
    string Time, string Kind, string User, string Class,
    string Serial, string VidPid, string Product, string Volumes,
    string Decision, string Rule, bool RuleIsDefault,
    string Message, string InstanceId);
