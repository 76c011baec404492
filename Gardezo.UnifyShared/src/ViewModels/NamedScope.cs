/*
 * Pairs a tag scope with an optional name; the constructor sets both, and nothing outside the
 * class can change them afterwards.
 */
using Gardezo.Platform;
using Newtonsoft.Json.Linq;
using NodaTime;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class NamedScope
	{
		public TagScope Scope { get; private set; }
		public string? Name { get; private set; }

		public NamedScope(TagScope scope, string? name)
		{
			Scope = scope;
			Name = name;
		}
	}
}
