/*
 * Row and choice records for policy views: RuleRow keeps its source rule, and DeviceChoice
 * displays its Title.
 */
using ElmeNex.Core.Models;

namespace ElmeNex.Admin.Views
{
    public sealed record RuleRow(string Id, string Match, string Action, string Owner, string Note)
    {
        public PolicyRule? Source { get; init; }
    }

    public sealed record DeviceChoice(string Title, DeviceInfo Device)
    {
        public override string ToString() => Title;
    }
}
