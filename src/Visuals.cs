using System;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry
{
	/// <summary>
	/// How the mod looks: procedural textures, KSP's own particle shaders and
	/// particle systems; no external assets.
	/// </summary>
	internal static class Visuals
	{
		// Soft glow: hot core, bright halo, then a falloff irregular enough to read as plasma.
		private static Texture2D glow;
		private static Texture2D ribbon;

		/// <summary>
		/// Extension so Core's Rgba can be used as a Unity Color, channel for channel.
		/// </summary>
		public static Color ToColor(this Rgba c)
		{
			return new Color(c.R, c.G, c.B, c.A);
		}

		// KSP's additive particle shader. Falls back to Legacy Shaders/Particles/Additive.
		private static Shader additive, alphaBlended;

		public static Shader AdditiveShader
		{
			get
			{
				// Looked up once and cached. If neither shader is found this stays null and the
				// lookup runs again on the next read.
				if (additive == null)
					additive = Shader.Find("KSP/Particles/Additive")
						?? Shader.Find("Legacy Shaders/Particles/Additive");
				return additive;
			}
		}

		/// <summary>
		/// Each call builds a new Material that the caller owns. The tint goes through _TintColor,
		/// the particle shaders' colour property.
		/// </summary>
		public static Material Additive(Texture tex, Color tint)
		{
			Material m = new Material(AdditiveShader) { mainTexture = tex };
			m.SetColor("_TintColor", tint);
			return m;
		}

		/// <summary>Alpha-blended (normal transparency) material, for masks and fields
		/// that have to read as a surface rather than a glow.</summary>
		public static Material AlphaBlended(Texture tex, Color tint)
		{
			// Cached like AdditiveShader. If neither alpha-blended shader exists, the additive one
			// stands in, so fields still draw, though as a glow.
			if (alphaBlended == null)
				alphaBlended = Shader.Find("KSP/Particles/Alpha Blended")
					?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
					?? AdditiveShader;
			Material m = new Material(alphaBlended) { mainTexture = tex };
			m.SetColor("_TintColor", tint);
			return m;
		}

		public static Texture2D Glow
		{
			get
			{
				if (glow == null)
				{
					const int S = 64;
					glow = new Texture2D(S, S, TextureFormat.RGBA32, false);
					glow.wrapMode = TextureWrapMode.Clamp;
					glow.hideFlags = HideFlags.HideAndDontSave;
					Color32[] px = new Color32[S * S];
					for (int y = 0; y < S; y++)
					{
						for (int x = 0; x < S; x++)
						{
							// Pixel centres map to ±(1 − 1/64), so r is about 1.4 in the corners,
							// and the halo is zero past r = 1. At r = 0.5 the core exp(−4.5) ≈
							// 0.011 plus the halo 0.5^2.2 × 0.55 ≈ 0.12 gives alpha 33.
							float dx = (x + 0.5f) / S * 2 - 1, dy = (y + 0.5f) / S * 2 - 1;
							float r = Mathf.Sqrt(dx * dx + dy * dy);
							float hot = Mathf.Exp(-r * r * 18f);          // hard core
							float halo = Mathf.Pow(Mathf.Clamp01(1 - r), 2.2f) * 0.55f; // soft halo
							byte a = (byte)(Mathf.Clamp01(hot + halo) * 255);
							// RGB equals alpha, so the texel has no colour of its own; tint and
							// particle colour supply it.
							px[y * S + x] = new Color32(a, a, a, a);
						}
					}
					glow.SetPixels32(px);
					// No mipmaps, and the CPU copy is dropped, so the pixels cannot be read or
					// rewritten later. HideAndDontSave keeps the texture across scene loads until
					// it is destroyed by hand.
					glow.Apply(false, true);
				}
				return glow;
			}
		}

		/// <summary>Ribbon map: bright centre, transparent edges (U across the ribbon).</summary>
		public static Texture2D Ribbon
		{
			get
			{
				if (ribbon == null)
				{
					const int W = 32;
					// 4 texels wide, 32 high. px[u * 4 + v] fills one row per u, so the profile
					// runs along the height and is constant across each row.
					ribbon = new Texture2D(4, W, TextureFormat.RGBA32, false);
					ribbon.wrapMode = TextureWrapMode.Clamp;
					ribbon.hideFlags = HideFlags.HideAndDontSave;
					Color32[] px = new Color32[4 * W];
					for (int u = 0; u < W; u++)
					{
						float x = Mathf.Abs((u + 0.5f) / W * 2 - 1);
						// At the centre, exp ≈ 1 plus 0.35 clamps to 255. At the outermost texel
						// (x ≈ 0.969), ≈ 0.011 is cast down to 2.
						byte a = (byte)(Mathf.Clamp01(Mathf.Exp(-x * x * 10f) + 0.35f * Mathf.Clamp01(1 - x)) * 255);
						for (int v = 0; v < 4; v++) px[u * 4 + v] = new Color32(a, a, a, a);
					}
					ribbon.SetPixels32(px);
					ribbon.Apply(false, true);
				}
				return ribbon;
			}
		}

		private static Texture2D white;

		/// <summary>2x2 white texture for solid-colour materials, so nothing needs
		/// an asset file.</summary>
		public static Texture2D White
		{
			get
			{
				if (white == null)
				{
					white = new Texture2D(2, 2, TextureFormat.RGBA32, false)
					{ hideFlags = HideFlags.HideAndDontSave };
					white.SetPixels32(new Color32[] {
						new Color32(255,255,255,255), new Color32(255,255,255,255),
						new Color32(255,255,255,255), new Color32(255,255,255,255) });
					white.Apply(false, true);
				}
				return white;
			}
		}

		/// <summary>A sphere mesh with UVs and per-vertex colours, so mask and field
		/// emitters can write both every frame without per-particle cost elsewhere.</summary>
		public static Mesh Sphere(int around = 48, int down = 24)
		{
			// The seam column is duplicated so U runs 0..1 without wrapping. Both counts must be
			// positive. The defaults give 1225 vertices; with Unity's default 16-bit indices the
			// count must stay at or below 65535.
			Vector3[] v = new Vector3[(around + 1) * (down + 1)];
			Vector2[] uv = new Vector2[v.Length];
			for (int j = 0; j <= down; j++)
			{
				float a = Mathf.PI * j / down;
				for (int i = 0; i <= around; i++)
				{
					float b = 2 * Mathf.PI * i / around;
					v[j * (around + 1) + i] = new Vector3(Mathf.Sin(a) * Mathf.Cos(b),
						Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b));
					uv[j * (around + 1) + i] = new Vector2((float)i / around, (float)j / down);
				}
			}
			int[] tri = new int[around * down * 6];
			int t = 0;
			for (int j = 0; j < down; j++)
				for (int i = 0; i < around; i++)
				{
					int q = j * (around + 1) + i, w = q + around + 1;
					tri[t++] = q; tri[t++] = w; tri[t++] = q + 1;
					tri[t++] = q + 1; tri[t++] = w; tri[t++] = w + 1;
				}
			// On a unit sphere each position is its own normal. Colours start as transparent black
			// until the emitter writes them.
			Mesh m = new Mesh { vertices = v, uv = uv, triangles = tri,
				normals = v, colors = new Color[v.Length] };
			m.RecalculateBounds();
			m.MarkDynamic();
			return m;
		}

		private static ParticleSystem sparkles;

		/// <summary>Short-lived sparkles thrown at a world position, for kills and
		/// bursts. One shared emitter, driven entirely through Emit.</summary>
		public static void Sparkle(Vector3 at, int count, Color colour,
			float size = 0.2f, float speed = 5f)
		{
			// An empty burst creates nothing.
			if (count <= 0) return;
			if (sparkles == null)                // created lazily
			{
				GameObject sp = new GameObject("FFW sparkles");
				// Survives scene changes, so the one emitter is reused rather than rebuilt.
				UnityEngine.Object.DontDestroyOnLoad(sp);
				sparkles = sp.AddComponent<ParticleSystem>();
				// Stopped and cleared first, because Unity does not allow changing the duration of
				// a playing system.
				sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				var main = sparkles.main;
				main.playOnAwake = false; main.loop = true; main.duration = 1f;
				main.simulationSpace = ParticleSystemSimulationSpace.World;
				// Emits beyond this while the system is full are dropped, not queued.
				main.maxParticles = 1500;   // every source thrown one frame, with headroom
				main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
				// With a zero rate and no shape, only Emit adds particles, at the positions it
				// sets.
				var em = sparkles.emission; em.rateOverTime = 0f;
				var shape = sparkles.shape; shape.enabled = false;
				var col = sparkles.colorOverLifetime; col.enabled = true;
				Gradient g = new Gradient();
				// Alpha flickers 1 → 0.3 → 1 → 0.4 → 0 over each particle's life.
				g.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
					new GradientColorKey(Color.white, 1f) },
					new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.3f, 0.3f),
						new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0.4f, 0.75f),
						new GradientAlphaKey(0f, 1f) });
				col.color = g;
				var rend = sp.GetComponent<ParticleSystemRenderer>();
				// Material colour multiplies per particle, so the material stays neutral.
				rend.sharedMaterial = Additive(Glow, new Color(0.5f, 0.5f, 0.5f, 0.5f));
				rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				rend.receiveShadows = false;
				sparkles.Play();
			}
			ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
			// One Emit per particle, so each gets its own random values: positions within 2 × size
			// of at, sizes 0.5–1.4 × size, colour up to 60% toward white.
			for (int i = 0; i < count; i++)
			{
				ep.position = at + UnityEngine.Random.insideUnitSphere * size * 2f;
				ep.velocity = UnityEngine.Random.insideUnitSphere * speed;
				ep.startSize = size * UnityEngine.Random.Range(0.5f, 1.4f);
				ep.startColor = Color.Lerp(colour, Color.white, UnityEngine.Random.Range(0f, 0.6f));
				sparkles.Emit(ep, 1);
			}
		}

		/// <summary>The body we are currently flying around, or null.</summary>
		private static Transform Frame
		{
			get { return FlightGlobals.currentMainBody == null
					? null : FlightGlobals.currentMainBody.transform; }
		}

		/// <summary>World position expressed in the body's own frame. Converting back
		/// gives a world position that follows the body as it moves, so nothing is
		/// held in world space.</summary>
		public static Vector3d ToFrame(Vector3 world)
		{
			Transform f = Frame;
			// With no current body both conversions are identity, so the value stays a world
			// position.
			return f != null ? f.InverseTransformPoint(world) : world;
		}

		public static Vector3 FromFrame(Vector3d local)
		{
			Transform f = Frame;
			return f != null ? f.TransformPoint((Vector3)local) : (Vector3)local;
		}

		/// <summary>KSP's flight camera, or the main camera when there is none.</summary>
		public static Camera Camera
		{
			// Can still be null when Camera.main is null.
			get { return FlightCamera.fetch != null
					? FlightCamera.fetch.mainCamera : Camera.main; }
		}

		/// <summary>
		/// Registers every KSP particle emitter on the part with KSP's effect
		/// handling, so their particles stay in frame as the part moves.
		/// </summary>
		public static void KeepParticlesInFrame(Part p)
		{
			if (p == null) return;
			foreach (KSPParticleEmitter e in p.GetComponentsInChildren<KSPParticleEmitter>(true))
				if (e != null) EffectBehaviour.AddParticleEmitter(e);
		}

		/// <summary>Whether a component sits under the flight camera or under any
		/// other camera.</summary>
		public static bool OnCamera(Component c)
		{
			if (c == null) return false;
			if (FlightCamera.fetch != null
				&& c.transform.IsChildOf(FlightCamera.fetch.transform)) return true;
			return c.GetComponentInParent<Camera>() != null;
		}

		/// <summary>A unit quad in the XY plane, with UVs and white vertex colours.</summary>
		public static Mesh Quad()
		{
			Mesh m = new Mesh();
			m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
				new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
			m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
			m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
			// Clockwise when seen looking along +Z, so that side is the front face. No normals are
			// set.
			m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
			m.RecalculateBounds();
			return m;
		}
	}
}
