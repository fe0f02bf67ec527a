using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public static partial class DocumentAssembly
{
	private sealed partial class Work
	{
		/// <summary>
		/// Lays one region as its rule says: left out when its condition does not hold, else
		/// repeated for its list, filled with its clauses or its block, or kept with the regions
		/// inside it laid in the same scope.
		/// </summary>
		private void Process(SdtElement sdt, Template owner, AnswerScope scope, string? item)
		{
			if (RegionTag.Parse(TagOf(sdt)) is not var (_, key))
			{
				return;
			}

			var id = LogicPath.Split(key).Head;
			var unit = UnitOf(sdt, owner);
			var rule = owner.Regions.GetValueOrDefault(id);

			if (rule?.When is { } when && !Conditions.Holds(when, scope))
			{
				Remove(unit, owner, id, item);
			}
			else if (rule?.Repeat is { } listId)
			{
				Repeat(sdt, unit, owner, scope, id, listId, item);
			}
			else if (rule?.Clause is { } clause)
			{
				PlaceClauses(sdt, unit, owner, scope, id, item, [clause]);
			}
			else if (rule?.Clauses is { } choice)
			{
				PlaceClauses(sdt, unit, owner, scope, id, item, ListAnswers.Chosen(scope.Answer(choice)));
			}
			else if (rule?.Block is { } blockId)
			{
				LayBlock(sdt, unit, owner, scope, id, item, blockId, rule);
			}
			else
			{
				ProcessWithin(sdt, owner, scope, item);
			}
		}
	}
}
