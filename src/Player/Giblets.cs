using UnityEngine;

namespace Player
{
	/// <summary>
	/// loose gore bits thrown off a body. each one flies with a FlyingPart, smears
	/// and drips blood while it moves, and leaves a blot where it settles. one host
	/// object holds them all, capped at Max.
	/// </summary>
	public class Giblets : MonoBehaviour
	{
		/// <summary>
		/// past this the oldest bit is destroyed to make room.
		/// </summary>
		private const int Max = 200;
		private static Giblets _host;

		/// <summary>
		/// the one host, made when it is first needed.
		/// </summary>
		private static Giblets Host
		{
			get
			{
				if (_host == null)
				{
					GameObject go = new GameObject("Giblets");
					_host = go.AddComponent<Giblets>();
				}
				return _host;
			}
		}

		/// <summary>
		/// throws one bit from that place with that velocity, only while blood is shown.
		/// </summary>
		public static void Throw(Sprite sprite, Vector2 ground, float height, Vector2 velocity, float rise, float bleeds = 4f)
		{
			// with no blood shown nothing is made, not even the host.
			if (sprite != null && Blood.Amount > 0f)
			{
				Host.Add(sprite, ground, height, velocity, rise, bleeds);
			}
		}

		/// <summary>
		/// throws count bits picked from the sprites, spread around the heading (a
		/// random one when there is none).
		/// </summary>
		public static void Burst(Sprite[] from, int count, Vector2 ground, float height, Vector2 along, float speed, float spread = 180f)
		{
			if (from == null || from.Length == 0)
			{
				return;
			}
			// a heading shorter than 0.01 counts as none.
			Vector2 forward = along.sqrMagnitude > 0.0001f ? along.normalized : Random.insideUnitCircle.normalized;
			for (int i = 0; i < count; i++)
			{
				// up to spread degrees either side, so the default of 180 covers every direction.
				// Speed ranges from 40% to 100%.
				Vector2 velocity = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-spread, spread)) * forward) * speed * Random.Range(0.4f, 1f);
				// each bit bleeds for 2 to 6 seconds.
				Throw(GoreSheet.Any(from), ground, height, velocity, Random.Range(0.8f, 2.5f), Random.Range(2f, 6f));
			}
		}

		/// <summary>
		/// one bit at that place with a random turn; past the cap the oldest goes.
		/// </summary>
		private void Add(Sprite sprite, Vector2 ground, float height, Vector2 velocity, float rise, float bleeds)
		{
			if (_bits.Count >= Max)
			{
				if (_bits[0].sprite != null)
				{
					Object.Destroy(_bits[0].sprite.gameObject);
				}
				_bits.RemoveAt(0);
			}
			GameObject body = new GameObject("Giblet");
			body.transform.SetParent(transform, true);
			// a negative height starts the bit on the ground.
			body.transform.position = new Vector3(ground.x, ground.y + Mathf.Max(0f, height), 0f);
			body.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
			SpriteRenderer drawn = body.AddComponent<SpriteRenderer>();
			drawn.sprite = sprite;
			drawn.sortingLayerName = "Default";
			// the last Launch argument can be true only for a near-square sprite, each side under
			// 1.3 times the other, and then half the time. e.g. 0.5 by 0.4 qualifies, but 0.5 by
			// 0.3 does not.
			Giblets.Bit bit = new Giblets.Bit
			{
				sprite = drawn,
				flight = FlyingPart.Launch(body.transform, ground.y, velocity, rise, Random.Range(-720f, 720f), sprite.bounds.size.x < sprite.bounds.size.y * 1.3f && sprite.bounds.size.y < sprite.bounds.size.x * 1.3f && Random.value < 0.5f),
				bleed = bleeds,
				smearedAt = ground
			};
			_bits.Add(bit);
		}

		void Update()
		{
			using Environment.BuildTimes.Timer cost = Environment.BuildTimes.Time(nameof(Giblets));
			// walked backwards so RemoveAt does not skip the next bit.
			for (int i = _bits.Count - 1; i >= 0; i--)
			{
				Giblets.Bit bit = _bits[i];
				if (bit.sprite == null)
				{
					_bits.RemoveAt(i);
					continue;
				}
				Vector2 here = bit.sprite.transform.position;
				// the settled flag makes this run, and the blot fall, only once per bit.
				if (!bit.settled && bit.flight != null && !bit.flight.Moving)
				{
					// settled once: drawn with the ground clutter, with a blot under it.
					bit.settled = true;
					bit.sprite.sortingLayerName = "GroundClutter";
					bit.sprite.sortingOrder = 20;
					BloodCanvas.OnGround(here).Blot(here, 1, Blood.Deep);
				}
				// sliding on the ground: a smear each time it has moved far enough.
				if (!bit.settled && bit.flight != null && !bit.flight.Airborne && bit.bleed > 0f)
				{
					// 0.0009765625 is (1/32)², so there is one smear per 1/32 unit slid.
					if ((here - bit.smearedAt).sqrMagnitude > 0.0009765625f)
					{
						BloodCanvas.OnGround(here).Paint(here, Random.value < 0.6f ? Blood.Fresh : Blood.Deep);
						bit.smearedAt = here;
					}
				}
				Bleed(bit, here);
			}
		}

		private readonly System.Collections.Generic.List<Giblets.Bit> _bits = new System.Collections.Generic.List<Giblets.Bit>();

		private class Bit
		{
			public SpriteRenderer sprite;
			public FlyingPart flight;
			public float bleed;
			public float nextDrip;
			public Vector2 smearedAt;
			public bool settled;
		}

		private static void Bleed(Giblets.Bit bit, Vector2 at)
		{
			if (bit.bleed <= 0f)
			{
				return;
			}
			// counted down every frame, so bleeds is seconds. Once it reaches zero, both drips and
			// smears stop.
			bit.bleed -= Time.deltaTime;
			if (Time.time < bit.nextDrip)
			{
				return;
			}
			bit.nextDrip = Time.time + Random.Range(0.15f, 0.5f);
			if (bit.settled)
			{
				// lands up to 3/32 unit from the bit.
				Vector2 soak = at + Random.insideUnitCircle * (Random.Range(1f, 3f) / 32f);
				BloodCanvas.OnGround(soak).Paint(soak, Random.value < 0.4f ? Blood.Fresh : Blood.Deep);
			}
			else if (bit.flight != null && bit.flight.Airborne)
			{
				// in the air: a drip falling from its height onto the ground below.
				Blood.Drip(new Vector2(at.x, bit.flight.GroundY), at.y - bit.flight.GroundY, default, null, 1);
			}
		}
	}
}
