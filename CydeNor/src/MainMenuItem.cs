/*
 * Describes one menu entry and its optional game; ToString returns the combined description.
 */
using System.Linq;

namespace CydeNor;

public sealed record MainMenuItem
	(
		string Id,
		string Name,
		string Description,
		string Detail,
		GameDefinition? Game = null
	)
{
	/// <summary>
	/// Null or blank fields are skipped, so no doubled spaces appear.
	/// </summary>
	public string AccessibleDescription =>
		string.Join
		(
			" ",
			new[] { Name, Description, Detail }
				.Where(value => !string.IsNullOrWhiteSpace(value))
		);

	public override string ToString()
	{
		return AccessibleDescription;
	}
}
