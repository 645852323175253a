using Environment;

namespace RP.Foraging
{
	public static partial class Forage {
		/// <summary>The fruiting bushes and what each bears.</summary>
		private static readonly (FoliageArea.Species species, ForageKind kind)[] Fruiting = {
			(FoliageArea.Species.Hazel, ForageKind.Hazelnuts),
			(FoliageArea.Species.Blackthorn, ForageKind.Sloes),
			(FoliageArea.Species.DogRose, ForageKind.RoseHips),
			(FoliageArea.Species.Hawthorn, ForageKind.Haws),
		};

		/// <summary>
		/// What a bush bears: one of the fruiting bushes the ground names, chosen by <paramref name="pick"/>
		/// (0 to 1); ground that names none of them may bear any of them.
		/// </summary>
		private static ForageKind Bush(FoliageArea.Species species, float pick) {
			int count = 0;
			foreach (var f in Fruiting) if ((species & f.species) != 0) count++;
			bool any = count == 0;
			if (any) count = Fruiting.Length;
			int nth = System.Math.Min(count - 1, (int)(pick * count));
			foreach (var f in Fruiting) {
				if (!any && (species & f.species) == 0) continue;
				if (nth-- == 0) return f.kind;
			}
			return ForageKind.None;
		}
	}
}
