/*
 * Provides the game-wide static state for `Main`: controller and button tables, level names,
 * menus, the shared player stats and the audio objects. It also spawns explosion particle bursts
 * and decides whether a powerup drops and which kind. The supporting types cover menu entries,
 * spent-item records, master volume mixing, song and sound-effect loading and playback, per-level
 * item counts, player stats with an XML round-trip copy, and an on-screen frame-rate counter.
 * `DropPowerup` reads the shared `PlayerStats` instance. It reads and writes
 * `ChancesSinceLastDrop` between calls, so how drops came out earlier shapes later ones.
 */
namespace AstroMan {
#pragma warning disable 618

	using EasyStorage;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Media;
	using Quail2D;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml.Serialization;


	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public partial class Main : Microsoft.Xna.Framework.Game {

		static PlayerIndex? ActivePlayerIndex = null;
		static PlayerIndex[] PlayerIndexes = {
				PlayerIndex.One,
				PlayerIndex.Two,
				PlayerIndex.Three,
				PlayerIndex.Four
			};
		static Buttons[] GamePadButtons = {
				Buttons.A,
				Buttons.B,
				Buttons.DPadDown,
				Buttons.DPadUp
			};

		/// <summary>
		/// Holds nine names. `PlayerStats.LevelCleared` is sized from this array's length, and
		/// `PlayerStats.InitialLevelItemCount` also has nine entries, so adding a level means
		/// extending both.
		/// </summary>
		public static string[] LevelNames = {
			"moon01", "Night01", "Moon02", "Fire01", "Moon03", "Night02", "Fire02", "Night03", "Fire03"
		};
		static MenuItem[] MainMenu = new MenuItem[] {
			new MenuItem( "Begin" ),
			new MenuItem( "Continue" ),
			new MenuItem( "Resume" ),
			new MenuItem( "Buy Now!" ),
			new MenuItem( "Exit" ),
			new MenuItem( "Abort" )
		};

		public static bool GodMode = false;

		public static int CurrentLevelIndex = -10, LevelToLoadIndex = -1;


		public static Songs Songs = new Songs();
		public static SoundEffects SoundEffects = new SoundEffects();
		/// <summary>
		/// `PlayerStats.Copy` also uses this serializer for its round trip. XmlSerializer only
		/// writes public read/write fields and properties, so the get-only `Health`, `Hearts` and
		/// `ItemsCollectedPercent` and the private static tables are never stored.
		/// </summary>
		public static XmlSerializer SaveSerializer = new XmlSerializer(typeof(PlayerStats));
		/// <summary>
		/// `DropPowerup` reads difficulty, energy and health from this shared instance.
		/// </summary>
		public static PlayerStats PlayerStats = new PlayerStats();

		
		protected static string[] DifficultyLevelMenu = { "Astrobaby", "Astroman", "Astromaniac" };

		static protected Rectangle[] LightRectList = new Rectangle[] {
			new Rectangle( 4, 46, 127, 106 ),
			new Rectangle( 134, 14, 150, 179 ),
			new Rectangle( 289, 37, 143, 137 ),
			new Rectangle( 438, 34, 150, 145 ),
			new Rectangle( 594, 19, 185, 175 )
		};

		/// <summary>
		/// Sized from `LightRectList`, so index i here pairs with rectangle i there (five entries
		/// each).
		/// </summary>
		static protected Vector2[] LightRectScaleOffsetList = new Vector2[ LightRectList.Length ];

		/// <summary>
		/// Adds 80 particles to the primary layer in four groups. There are 50 stationary scattered
		/// ones, 18 large slow ones on a ring, 6 small fast ones, and 6 medium ones offset by 30
		/// degrees. Every size, speed, angle jitter and lifetime is drawn from
		/// `Core.RandomNumberGenerator`.
		/// </summary>
		public static void EnemyExplode( Vector2 Origin ) {
			cLayer Layer = Main.Instance.PrimaryLayer;

			for ( int i = 0; i < 50; i++ ) {
				EnemyDeathParticle Particle = new EnemyDeathParticle {
					Primary = true,
					Size = 0.25f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = Vector2.Zero,
					InitialParticleLifeTime = 0.25f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				// The starting lifetime is a random 25% to 100% of the initial lifetime; e.g. an
				// initial 0.4 with a factor of 0.5 gives 0.2.
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.25f + 0.75f * (float)Core.RandomNumberGenerator.NextDouble() );
				// `Next(-150, 150) / 10f` yields -15.0 to 14.9 in steps of 0.1, so these particles
				// sit in a square about 30 units wide around `Origin`.
				Particle.Location = new Vector2( Origin.X + Core.RandomNumberGenerator.Next( -150, 150 ) / 10f, Origin.Y + Core.RandomNumberGenerator.Next( -150, 150 ) / 10f );

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			// Steps 0, 20, ..., 340 give 18 particles. `Next(-5, 5)` returns -5 to 4, so each
			// angle wobbles slightly below or above its slot.
			for ( int i = 0; i < 360; i += 20 ) {
				float angle = MathHelper.ToRadians( (float) ( i + Core.RandomNumberGenerator.Next( -5, 5 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					Size = 0.75f + 0.5f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 30 + Core.RandomNumberGenerator.Next( 20 ) ),
					InitialParticleLifeTime = 0.75f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.5f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble() );
				// Starts each particle a quarter of its speed out from the centre, so the ring
				// does not begin as a single point; a speed of 40 places it 10 units away.
				Particle.Location = Origin + Particle.Speed * 0.25f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			// Six directions at 0, 60, ..., 300 with wider jitter (-15 to 14 degrees). The speeds
			// of 125 to 149 make these the fastest fragments.
			for ( int i = 0; i < 360; i += 60 ) {
				float angle = MathHelper.ToRadians( (float) ( i + Core.RandomNumberGenerator.Next( -15, 15 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					Size = 0.15f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 125 + Core.RandomNumberGenerator.Next( 25 ) ),
					InitialParticleLifeTime = 0.6f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.8f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = Origin + Particle.Speed * 0.1f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			// Six directions at 30, 90, ..., 330, filling the gaps between the previous group,
			// with speeds of 75 to 99.
			for ( int i = 30; i < 360; i += 60 ) {
				float angle = MathHelper.ToRadians( (float) ( i + Core.RandomNumberGenerator.Next( -5, 5 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					Size = 0.3f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 75 + Core.RandomNumberGenerator.Next( 25 ) ),
					InitialParticleLifeTime = 0.6f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.8f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = Origin + Particle.Speed * 0.15f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}
		}

		/// <summary>
		/// Builds the same four groups with the same numbers as `EnemyExplode`, except every
		/// particle has `EndBoss` set. A change to one burst needs the same change here to keep
		/// them alike.
		/// </summary>
		public static void EndBossExplode( Vector2 Origin ) {
			cLayer Layer = Main.Instance.PrimaryLayer;

			for ( int i = 0; i < 50; i++ ) {
				EnemyDeathParticle Particle = new EnemyDeathParticle {
					EndBoss = true,
					Primary = true,
					Size = 0.25f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = Vector2.Zero,
					InitialParticleLifeTime = 0.25f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.25f + 0.75f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = new Vector2( Origin.X + Core.RandomNumberGenerator.Next( -150, 150 ) / 10f, Origin.Y + Core.RandomNumberGenerator.Next( -150, 150 ) / 10f );

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			for ( int i = 0; i < 360; i += 20 ) {
				float angle = MathHelper.ToRadians( (float) ( i + Core.RandomNumberGenerator.Next( -5, 5 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					EndBoss = true,
					Size = 0.75f + 0.5f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 30 + Core.RandomNumberGenerator.Next( 20 ) ),
					InitialParticleLifeTime = 0.75f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.5f + 0.25f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = Origin + Particle.Speed * 0.25f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			for ( int i = 0; i < 360; i += 60 ) {
				float angle = MathHelper.ToRadians( (float)( i + Core.RandomNumberGenerator.Next( -15, 15 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					EndBoss = true,
					Size = 0.15f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 125 + Core.RandomNumberGenerator.Next( 25 ) ),
					InitialParticleLifeTime = 0.6f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.8f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = Origin + Particle.Speed * 0.1f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

			for ( int i = 30; i < 360; i += 60 ) {
				float angle = MathHelper.ToRadians( (float)( i + Core.RandomNumberGenerator.Next( -5, 5 ) ) );

				EnemyDeathParticle Particle = new EnemyDeathParticle {
					EndBoss = true,
					Size = 0.3f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble(),
					Speed = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) ) * (float)( 75 + Core.RandomNumberGenerator.Next( 25 ) ),
					InitialParticleLifeTime = 0.6f + 0.15f * (float)Core.RandomNumberGenerator.NextDouble()
				};
				Particle.ParticleLifeTime = Particle.InitialParticleLifeTime
										  * ( 0.8f + 0.2f * (float)Core.RandomNumberGenerator.NextDouble() );
				Particle.Location = Origin + Particle.Speed * 0.15f;

				Core.GameObjects.AddGameObject<EnemyDeathParticle>( ref Particle, Layer );
			}

		}

		/// <summary>
		/// Treats the drop as a non-boss drop.
		/// </summary>
		public static void DropPowerup( Vector2 Location, bool Big ) {
			DropPowerup( Location, Big, false );
		}
		/// <summary>
		/// Boss drops and Easy difficulty always drop. Otherwise a skipped drop increments
		/// `ChancesSinceLastDrop` and returns, and any drop that happens resets it.
		/// </summary>
		public static void DropPowerup( Vector2 Location, bool Big, bool BossDrop ) {
			if ( PlayerStats.GameDifficulty != eGameDifficulty.Easy && !BossDrop ) {
				// The conditional operator binds loosest, so outside Hard the test is
				// `ChancesSinceLastDrop == 0 && !Big`. A small drop is skipped once and then
				// granted on the next try. On Hard the chance argument rises with each skip: 25,
				// 50, 75, 100 for small drops and 50, 67, 84 for big ones.
				if ( PlayerStats.GameDifficulty == eGameDifficulty.Hard
				     ? !Core.RandomChance( Big ? 50 + 17 * ChancesSinceLastDrop : 25 + ChancesSinceLastDrop * 25 )
				     : ChancesSinceLastDrop == 0
				     && !Big ) {

					++ChancesSinceLastDrop;
					return;
				}
			}

			// A small drop can be upgraded to a big one, with chance 20 on Normal and 15 on Easy;
			// Hard never upgrades.
			if ( !Big ) {
				if ( PlayerStats.GameDifficulty == eGameDifficulty.Normal )
					Big = Core.RandomChance( 20 );
				else if ( PlayerStats.GameDifficulty == eGameDifficulty.Easy )
					Big = Core.RandomChance( 15 );
			}

			ChancesSinceLastDrop = 0;

			// Boss drops always give health. Otherwise the health chance is 50, adjusted outside
			// Hard by -50 when Energy is below 10. It also gains `25 * (2 - (QuarterHealth - 1) /
			// 4)` when QuarterHealth is at most 8; integer division gives +25 for 5 to 8 and +50
			// for 0 to 4. E.g. Energy 5 and QuarterHealth 3 gives 50 - 50 + 50 = 50.
			PowerUp Powerup = new PowerUp {
				PowerUpType
					= Core.RandomChance( 50 + ( PlayerStats.GameDifficulty != eGameDifficulty.Hard
										 ? -( PlayerStats.Energy < 10 ? 50 : 0 )
										 + ( PlayerStats.QuarterHealth <= 8 ? 25 * ( 2 - ( PlayerStats.QuarterHealth - 1 ) / 4 ) : 0 )
										 : 0 ) ) || BossDrop
						? ( Big ? ePowerUp.Health : ePowerUp.SmallHealth )
						: ( Big ? ePowerUp.Energy : ePowerUp.SmallEnergy ),
				TileX = UInt16.MaxValue,
				TileY = UInt16.MaxValue,
				Location = Location,
				DroppingLeft = PlayerCollection.GameObjectsList[ 0 ].Location.X >= Location.X
			};

			// Boss drops invert the direction, so they head the other way from a normal drop at
			// the same spot.
			if ( BossDrop )
				Powerup.DroppingLeft = !Powerup.DroppingLeft;

			Core.GameObjects.AddGameObject<PowerUp>( ref Powerup, Instance.PrimaryLayer );
		}

	}

	/// <summary>
	/// The constructor makes items visible and enabled; a `default(MenuItem)` instead has a null
	/// `Name` and both flags false.
	/// </summary>
	public struct MenuItem {
		public string Name;
		public bool Visible, Enabled;
		public MenuItem( string Name ) {
			this.Name = Name;
			Visible = true;
			Enabled = true;
		}
	}

	/// <summary>
	/// Stored in `PlayerStats.SpentItemList`, so these records are serialized and copied with the
	/// stats. A byte level index limits it to 256 levels and ushort coordinates to 0 to 65535.
	/// </summary>
	public struct SpentItem {
		public eSpentItemType Type;
		public byte LevelIndex;
		public ushort X, Y;
		public SpentItem( eSpentItemType Type, byte LevelIndex, ushort X, ushort Y ) {
			this.Type = Type;
			this.LevelIndex = LevelIndex;
			this.X = X;
			this.Y = Y;
		}
	}

	/// <summary>
	/// Keeps three levels, each clamped to 0 to 1. The volume applied to the media player is the
	/// song level times the master, and the volume for sound effects is the effect level times the
	/// master; e.g. a master of 0.5 and a song level of 0.8 gives 0.4.
	/// </summary>
	public class MasterVolume {

		private static float fVolume = 1, fSongVolume = 1, fSoundEffectVolume = 1;

		public static float Volume {
			get { return fVolume; }
			set {
				float newVolume = MathHelper.Clamp( value, 0, 1 );

				// Setting an unchanged value returns early and does not rewrite the device
				// volumes.
				if ( fVolume == newVolume )
					return;

				// Changing the master reapplies both products, since each depends on it.
				fVolume = newVolume;

				UpdateSongVolume();
				UpdateSoundEffectVolume();
			}
		}

		public static float SongVolume {
			get { return fSongVolume; }
			set {
				float newVolume = MathHelper.Clamp( value, 0, 1 );

				if ( fSongVolume == newVolume )
					return;

				fSongVolume = newVolume;

				UpdateSongVolume();
			}
		}

		public static float SoundEffectVolume {
			get { return fSoundEffectVolume; }
			set {
				float newVolume = MathHelper.Clamp( value, 0, 1 );

				if ( fSoundEffectVolume == newVolume )
					return;

				fSoundEffectVolume = newVolume;

				UpdateSoundEffectVolume();
			}
		}

		private static void UpdateSongVolume() {
			MediaPlayer.Volume = fSongVolume * fVolume;
		}
		private static void UpdateSoundEffectVolume() {
			SoundEffect.MasterVolume = fSoundEffectVolume * fVolume;
		}

	}

	/// <summary>
	/// `Load` must run before any field is passed to `Play`, or `MediaPlayer.Play` receives null.
	/// </summary>
	public class Songs {
		public Song MainMenu, Map, Moon, Night, Fire, EndBoss, Ending;
		public Song CurrentSong;

		public void Load( ContentManager Content ) {
			MainMenu = Content.Load<Song>( "Audio/oblevik-astroman_menu_final" );
			Map = Content.Load<Song>( "Audio/oblevik-astroman_overworld_final" );
			Moon = Content.Load<Song>( "Audio/oblevik-astroman_moon_level_final" );
			Night = Content.Load<Song>( "Audio/oblevik-astroman_dark_level_final" );
			Fire = Content.Load<Song>( "Audio/oblevik-astroman_fire_level_final" );
			EndBoss = Content.Load<Song>( "Audio/oblevik-astroman_battle_final" );
			Ending = Content.Load<Song>( "Audio/oblevik-astroman_ending" );
		}
		public void Play( Song SongToPlay ) {
			Play( SongToPlay, true );
		}
		/// <summary>
		/// Stops whatever is playing first, then records the song in `CurrentSong`. Resetting
		/// `SongVolume` to 1 undoes any earlier lowered song level; if it is already 1 the setter
		/// returns early and leaves `MediaPlayer.Volume` as it was.
		/// </summary>
		public void Play( Song SongToPlay, bool Repeat ) {
			MediaPlayer.Stop();
			MediaPlayer.IsRepeating = Repeat;
			CurrentSong = SongToPlay;
			MasterVolume.SongVolume = 1;
			MediaPlayer.Play( SongToPlay );
		}
		public void Stop() {
			MediaPlayer.Stop();
		}
	}

	public class SoundEffects {

		public SoundEffect PlayerFire, PlayerMisfire, PlayerJump, PlayerLand, PlayerHover, PlayerHit, PlayerDeath;
		public SoundEffect PickupSpecialItem, PickupEnergy, PickupHealth;
		public SoundEffect ActivateCheckpoint, ActivateLevelBeacon;
		public SoundEffect EnemyDeath, EnemyHit, GreenNoseFire, CrabFire;
		public SoundEffect JumboFloaterFire, JumboFloaterBubblePop;
		public SoundEffect WallBugFire;
		public SoundEffect ThwompWormThwomp, ThwompWormWall;
		public SoundEffect Ufo, UfoFire;
		public SoundEffect EmitLavaBurst;
		public SoundEffect LevelRocketThrust, MapRocketThrust, MapRocketFire;
		public SoundEffect AsteroidExplode, ShipExplode;

		public void Load( ContentManager Content ) {
			PlayerFire = Content.Load<SoundEffect>( "Audio/SoundEffects/gunshot alt 2" );
			PlayerMisfire = Content.Load<SoundEffect>( "Audio/SoundEffects/empty gun" );
			PlayerJump = Content.Load<SoundEffect>( "Audio/SoundEffects/jump alt 1" );
			PlayerLand = Content.Load<SoundEffect>( "Audio/SoundEffects/land alt 1" );
			PlayerHover = Content.Load<SoundEffect>( "Audio/SoundEffects/hover" );
			PlayerHit = Content.Load<SoundEffect>( "Audio/SoundEffects/player hit alt 1" );
			PlayerDeath = Content.Load<SoundEffect>( "Audio/SoundEffects/death" );
			PickupSpecialItem = Content.Load<SoundEffect>( "Audio/SoundEffects/astroman find item alt 1" );
			PickupEnergy = Content.Load<SoundEffect>( "Audio/SoundEffects/ammo_acquired" );
			PickupHealth = Content.Load<SoundEffect>( "Audio/SoundEffects/health_acquired" );
			ActivateCheckpoint = Content.Load<SoundEffect>( "Audio/SoundEffects/checkpoint" );
			ActivateLevelBeacon = Content.Load<SoundEffect>( "Audio/SoundEffects/computer terminal" );
			EnemyDeath = Content.Load<SoundEffect>( "Audio/SoundEffects/enemy dies alt 1" );
			EnemyHit = Content.Load<SoundEffect>( "Audio/SoundEffects/enemy hit alt 1" );
			GreenNoseFire = Content.Load<SoundEffect>( "Audio/SoundEffects/green alien rock spit" );
			CrabFire = Content.Load<SoundEffect>( "Audio/SoundEffects/red crab fire" );
			JumboFloaterFire = Content.Load<SoundEffect>( "Audio/SoundEffects/sunfish bloop" );
			JumboFloaterBubblePop = Content.Load<SoundEffect>( "Audio/SoundEffects/bubble pop" );
			WallBugFire = Content.Load<SoundEffect>( "Audio/SoundEffects/wall bug gas cloud" );
			ThwompWormThwomp = Content.Load<SoundEffect>( "Audio/SoundEffects/worm launch" );
			ThwompWormWall = Content.Load<SoundEffect>( "Audio/SoundEffects/worm hitting wall" );
			Ufo = Content.Load<SoundEffect>( "Audio/SoundEffects/ufo" );
			UfoFire = Content.Load<SoundEffect>( "Audio/SoundEffects/blaster3" );
			EmitLavaBurst = Content.Load<SoundEffect>( "Audio/SoundEffects/lava glorp" );
			LevelRocketThrust = Content.Load<SoundEffect>( "Audio/SoundEffects/rocket close" );
			MapRocketThrust = Content.Load<SoundEffect>( "Audio/SoundEffects/rocket map" );
			MapRocketFire = Content.Load<SoundEffect>( "Audio/SoundEffects/gunshot alt 1" );
			AsteroidExplode = Content.Load<SoundEffect>( "Audio/SoundEffects/exploding asteroid" );
			ShipExplode = Content.Load<SoundEffect>( "Audio/SoundEffects/exploding ship" );
		}

		/// <summary>
		/// Only this method applies the checks below; `PlayVolume` and `PlayLooping` bypass both.
		/// Every sound is muted while `FadeToBlackMode` equals 1.
		/// </summary>
		public void Play( SoundEffect SoundToPlay ) {
			if ( Main.Instance.FadeToBlackMode == 1 )
				return;

			// Crab fire is rate limited by game time: calls within 0.15 seconds of the last
			// accepted one are dropped. If one is accepted at 10.00, a call at 10.10 is ignored
			// and one at 10.16 plays.
			if ( SoundToPlay == CrabFire ) {
				TimeSpan CurrentTime = Core.UpdateTime.TotalGameTime;

				if ( CurrentTime.TotalSeconds - LastCrabFireTime < 0.15f )
					return;

				LastCrabFireTime = Core.UpdateTime.TotalGameTime.TotalSeconds;
			}

			SoundToPlay.Play();
		}

		public void PlayVolume( SoundEffect SoundToPlay, float Volume ) {
			SoundToPlay.Play( Volume, 0f, 0f );
		}

		/// <summary>
		/// Returns the looping instance because nothing else keeps it; the caller must stop it, or
		/// it keeps looping. Pitch and pan are left at their defaults.
		/// </summary>
		public SoundEffectInstance PlayLooping( SoundEffect SoundToPlay, float Volume ) {
			SoundEffectInstance Instance = SoundToPlay.CreateInstance();

			Instance.IsLooped = true;
			Instance.Volume = Volume;
			Instance.Play();

			return Instance;
		}


		/// <summary>
		/// Starting at 0 means a crab-fire sound requested during the first 0.15 seconds of game
		/// time is dropped too.
		/// </summary>
		public double LastCrabFireTime = 0f;

	}

	/// <summary>
	/// `ItemsCollectedPercent` treats these counts as items still left in a level.
	/// </summary>
	public struct LevelItemCount {
		public int Hearts, Items, ShipParts;
		public LevelItemCount( int Hearts, int Items, int ShipParts ) {
			this.Hearts = Hearts;
			this.Items = Items;
			this.ShipParts = ShipParts;
		}
	}

	public class PlayerStats {

		/// <summary>
		/// One entry per level, summed once into `TotalLevelItems`. The sum here is 5 + 9 + 6 + 6 +
		/// 5 + 7 + 7 + 8 + 5 = 58.
		/// </summary>
		private static LevelItemCount[] InitialLevelItemCount = new LevelItemCount[] {
			new LevelItemCount( 5, 0, 0 ),
			new LevelItemCount( 8, 0, 1 ),
			new LevelItemCount( 5, 0, 1 ),
			new LevelItemCount( 5, 1, 0 ),
			new LevelItemCount( 4, 0, 1 ),
			new LevelItemCount( 5, 1, 1 ),
			new LevelItemCount( 6, 0, 1 ),
			new LevelItemCount( 6, 1, 1 ),
			new LevelItemCount( 4, 0, 1 )
		};

		private static int TotalLevelItems = 0;
		/// <summary>
		/// Static field initializers run first in textual order, so the table is filled before this
		/// loop sums it.
		/// </summary>
		static PlayerStats() {
			foreach ( LevelItemCount ItemCount in InitialLevelItemCount )
				TotalLevelItems += ItemCount.Items + ItemCount.Hearts + ItemCount.ShipParts;
		}

		public eGameDifficulty GameDifficulty = eGameDifficulty.Normal;
		public int Score = 0, Lives = 0;
		public int SpringPowerups = 0;
		public bool HoverPowerup = false, Rocket = false;
		public int Thrusters = 0, Guns = 0;
		public bool Scanner = false, WarpDriveA = false, WarpDriveB = false;
		/// <summary>
		/// Health and heart capacity are counted in quarters; 12 quarters is three whole hearts.
		/// </summary>
		public int QuarterHearts = 12, QuarterHealth = 12, Energy = 30;
		public int CurrentLevelIndex = -1, LastCheckPointIndex = -1;
		public bool[] LevelCleared = new bool[ Main.LevelNames.Length ];
		public List<SpentItem> SpentItemList = new List<SpentItem>();
		/// <summary>
		/// `Clone` copies the array, and because `LevelItemCount` is a struct each element is an
		/// independent value. Lowering a count here never changes the shared initial table.
		/// </summary>
		public LevelItemCount[] LevelItemCount = InitialLevelItemCount.Clone() as LevelItemCount[];
		public int TotalDamageTaken = 0, Deaths = 0;
		public double TotalTimeSpent = 0;
		public bool[] AdviceGiven = new bool[ 7 ];

		/// <summary>
		/// Collected items equal the initial total minus the current remaining counts, as a
		/// percentage truncated by the int cast. 29 remaining of 58 gives 50; 57 remaining gives
		/// 1.72, reported as 1.
		/// </summary>
		public int ItemsCollectedPercent {
			get {
				int TotalRemainingItems = 0;

				foreach ( LevelItemCount LevelCount in this.LevelItemCount )
					TotalRemainingItems += LevelCount.Items + LevelCount.Hearts + LevelCount.ShipParts;

				return (int)( (float)( TotalLevelItems - TotalRemainingItems )
							/ (float)TotalLevelItems * 100 );
			}
		}

		/// <summary>
		/// Integer division drops partial hearts, so a QuarterHealth of 11 reports 2.
		/// </summary>
		public int Health { get { return QuarterHealth / 4; } }
		public int Hearts { get { return QuarterHearts / 4; } }

		/// <summary>
		/// Makes a deep copy by serializing to memory and reading it back. Only members the
		/// XmlSerializer handles survive; the rewind to position 0 is needed so `Deserialize` reads
		/// from the start.
		/// </summary>
		public PlayerStats Copy() {
			using ( MemoryStream Stream = new MemoryStream() ) {
				Main.SaveSerializer.Serialize( Stream, this );
				Stream.Position = 0;
				return Main.SaveSerializer.Deserialize( Stream ) as PlayerStats;
			}
		}

	}

	public class FrameRateCounter : DrawableGameComponent {

		ContentManager content;
		SpriteBatch spriteBatch;
		SpriteFont spriteFont;

		int frameRate = 0, frameCounter = 0;
		TimeSpan elapsedTime = TimeSpan.Zero;

		public FrameRateCounter( Game game )
			: base( game ) {
			content = game.Content;
		}

		protected override void LoadContent() {
			spriteBatch = new SpriteBatch( GraphicsDevice );
			spriteFont = content.Load<SpriteFont>( "FPSFont" );
		}

		protected override void UnloadContent() {
		}

		/// <summary>
		/// Counts frames drawn per one-second window. Subtracting one second instead of resetting
		/// keeps the remainder, so windows do not drift. The test is strictly greater, so a window
		/// closes only after more than a full second.
		/// </summary>
		public override void Update( GameTime gameTime ) {
			elapsedTime += gameTime.ElapsedGameTime;

			if ( elapsedTime > TimeSpan.FromSeconds( 1 ) ) {
				elapsedTime -= TimeSpan.FromSeconds( 1 );
				frameRate = frameCounter;
				frameCounter = 0;
			}
		}

		public override void Draw( GameTime gameTime ) {
			// Draws happen once per rendered frame, so counting here measures rendered frames, not
			// update ticks.
			frameCounter++;

			string fps = string.Format( "fps: {0}", frameRate );

			spriteBatch.Begin();
			// The text is drawn twice, black one pixel right and down, then white on top, giving a
			// drop shadow. It is placed 100 pixels in from the back buffer's right edge.
			spriteBatch.DrawString( spriteFont, fps, new Vector2( Quail2D.Display.Device.PresentationParameters.BackBufferWidth - 99, 33 ), Color.Black );
			spriteBatch.DrawString( spriteFont, fps, new Vector2( Quail2D.Display.Device.PresentationParameters.BackBufferWidth - 100, 32 ), Color.White );
			spriteBatch.End();

		}

	}

}
