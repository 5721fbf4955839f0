/*
 * Loads the game's music, sound effects, shader effects, fonts and sprite sheets, then gives each
 * game object type its sheet through static fields. Many types share one sheet: the "items1" sheet
 * reaches most bullets, particles and pickups through PlayerBullet.ParticleSheet. It then
 * registers one collection per object type with Core.GameObjects, some with a list of other object
 * types. Several returned collections are kept in fields so other code can reach them. Static
 * sheet fields are read from other fields, so each source must be set before it is copied.
 * FadeFromBlack starts nothing itself; it only records fade state in fields.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Quail2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace AstroMan
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public partial class Main : Microsoft.Xna.Framework.Game
	{
        #region Class Methods

        /// <summary>
        /// Starts a fade out of black by overwriting every fade field, so any fade already in
        /// progress is replaced, along with its completion callback.
        /// </summary>
        protected void FadeFromBlack(float Length, dEventComplete OnComplete)
        {
            // Mode -1 is the value this method uses for a fade from black. Time restarts at 0 so
            // that time left over from an earlier fade does not count toward this one.
            FadeToBlackMode = -1;
            FadeToBlackTime = 0;
            
            // Alpha starts at 1, fully opaque black, so the first frame after the call is covered
            // completely. Length is stored as given and not checked here.
            FadeToBlackLength = Length;
            FadeToBlackAlpha = 1;
            // The callback is stored without a null check, so a caller may pass null when it needs
            // no notice.
            FadeToBlackOnComplete = OnComplete;
        }

        /// <summary>
        /// Loads content first and registers collections last. Every static sheet field must be
        /// filled before any object that draws with it is created in a registered collection.
        /// </summary>
        protected void InitializeGameObjects()
        {
            // Audio is loaded through the game's ContentManager, which Songs and SoundEffects
            // receive as an argument.
            Songs.Load(Content);
            SoundEffects.Load(Content);

            // Each shader is loaded by asset name through the ContentManager. A missing asset
            // throws here, before any sheet or collection is set up.
            FlashEffect = Content.Load <Effect>("FlashEffect");
            SpriteEchoEffect = Content.Load<Effect>("SpriteEcho");
            QuailLogoSheet = cSpriteSheet.Load("QuailLogo");

            TitleScreenAtmosphereEffect = Content.Load<Effect>("TitleScreenAtmosphere");
            TitleScreenStarFieldEffect = Content.Load<Effect>("TitleScreenStarField");

            MoonStarFieldEffect = Content.Load<Effect>("MoonStarFieldEffect");
            MoonAtmosphereEffect = Content.Load<Effect>("MoonAtmosphereEffect");

            PurpleStarFieldEffect = Content.Load<Effect>("PurpleStarField");
            BrightnessOpacityEffect = Content.Load<Effect>("BrightnessOpacity");

            FireStarFieldEffect = Content.Load<Effect>("FireStarField");
            FireAtmosphereEffect = Content.Load<Effect>("FireAtmosphere");
            LavaEffect = Content.Load<Effect>("Lava");

            // Builds the moon star field's static data in code from the argument 32 rather than
            // loading it as an asset.
            MoonStarFieldStatic = GenerateStaticMap(32);
            MapStarFieldEffect = Content.Load<Effect>("MapStarFieldEffect");
            MapNebulaEffect = Content.Load<Effect>("MapNebulaEffect");
            MapGravityFieldEffect = Content.Load<Effect>("MapGravityField");
            EndBossGravityFieldEffect = Content.Load<Effect>("EndBossGravityField");

            PlanetInfoSheet = cSpriteSheet.Load("map_menu");
            PlayerStatsSheet = cSpriteSheet.Load("items1");
            PlayerStatsFont = Content.Load<SpriteFont>("PlayerStatsFont");
            // The menu frame is the only asset here loaded through Core.LoadResource by file name
            // with an extension. The other textures come from cSpriteSheet.Load or Content.Load.
            MainMenuTexture = Core.LoadResource<Texture2D>("title_menuframe.png");
            MainMenuFont = Content.Load<SpriteFont>("MainMenuFont");
            ShipStatusTitleSheet = cSpriteSheet.Load("status_title");
            ShipStatusMainSheet = cSpriteSheet.Load("status_main");
            ShipStatusItemsSheet = cSpriteSheet.Load("status_items");
            ShipStatusPartsSheet = cSpriteSheet.Load("status_parts");
            PlayerAdviceSheet = cSpriteSheet.Load("advice");
            IntroMessageSheet = cSpriteSheet.Load("briefing");
            SaveLoadSheet = cSpriteSheet.Load("saveload");
            GameDifficultySheet = cSpriteSheet.Load("difficulty");
            TitleScreenShipSheet = cSpriteSheet.Load("title_ship");
            EndPicsSheet = cSpriteSheet.Load("endpics");
            CreditsSheet = cSpriteSheet.Load("credits");
            MissionReportSheet = cSpriteSheet.Load("missionreport");

            // Player.PlayerSheet must be set here, before it is copied to PlayerCorpse, MoonLift
            // and LevelRocket. Otherwise those fields would receive whatever value it held before.
            Player.PlayerSheet = cSpriteSheet.Load("AstroMan");
            PlayerCorpse.PlayerCorpseSheet = Player.PlayerSheet;

            // PlayerBullet.ParticleSheet takes the sheet already loaded for the stats display, so
            // nothing is loaded twice. Every later assignment that reads
            // PlayerBullet.ParticleSheet depends on this line running first.
            PlayerBullet.ParticleSheet = PlayerStatsSheet;
            PlayerBulletParticle.ParticleSheet = PlayerBullet.ParticleSheet;
            PlayerBulletFlash.ParticleSheet = PlayerBullet.ParticleSheet;
            EnemyDeathParticle.ParticleSheet = PlayerBullet.ParticleSheet;

            Rocco.RoccoSheet = cSpriteSheet.Load("rocco");

            GreenNose.GreenNoseSheet = Quail2D.cSpriteSheet.Load("GreenNose");
            GreenNoseBullet.BulletSheet = PlayerBullet.ParticleSheet;
            GreenNoseBulletParticle.ParticleSheet = PlayerBullet.ParticleSheet;

            Crab.CrabSheet = cSpriteSheet.Load("ceilingCrab");

            RedEnergyBullet.BulletSheet = PlayerBullet.ParticleSheet;
            HoverParticle.ParticleSheet = PlayerBullet.ParticleSheet;

            MiniFloat.MiniFloatSheet = cSpriteSheet.Load("miniFloater");

            Swooper.SwooperSheet = cSpriteSheet.Load("vert");
            Shark.SharkSheet = cSpriteSheet.Load("Shark");
            Charger.ChargerSheet = cSpriteSheet.Load("Charger");

            WallBug.WallBugSheet = cSpriteSheet.Load("WallBug");
            WallBugBullet.ParticleSheet = PlayerBullet.ParticleSheet;
            WallBugBulletParticle.ParticleSheet = PlayerBullet.ParticleSheet;
            Caterpillar.CaterpillarSheet = cSpriteSheet.Load("caterp");

            JumboFloater.JumboFloaterSheet = cSpriteSheet.Load("JumboFloater");
            // JumboFloater bullets draw from the JumboFloater's own sheet, which must be loaded on
            // the line above. Their particles use the shared bullet sheet instead.
            JumboFloaterBullet.BulletSheet = JumboFloater.JumboFloaterSheet;
            JumboFloaterBulletParticle.ParticleSheet = PlayerBullet.ParticleSheet;

            // The boss worm sheet is loaded once here and reused by ThwompWormBoss further down,
            // so this line must stay above that copy.
            ThwompWorm.ThwompWormSheet = cSpriteSheet.Load("BossWorm");

            Lamprey.LampreySheet = cSpriteSheet.Load("lamper");
            // Lamprey carries two sheets, one for its body and one for its tongue.
            Lamprey.TongueSheet = cSpriteSheet.Load("tongue");

            TurretBug.TurretBugSheet = cSpriteSheet.Load("TurretBug");

            // Reuses the regular worm's sheet rather than loading "BossWorm" a second time.
            ThwompWormBoss.ThwompWormSheet = ThwompWorm.ThwompWormSheet;

            ThwompWormBossBullet.BulletSheet = cSpriteSheet.Load("wormbullet");

            LavaBurst.LavaBurstSheet = cSpriteSheet.Load("lavaglop");
            GenericParticle.ParticleSheet = PlayerBullet.ParticleSheet;

            // The UFO sheet must be loaded before EndBoss.MapUfoSheet copies it a few lines below.
            MapUfo.MapUfoSheet = cSpriteSheet.Load("UFO");
            MapUfoBullet.BulletSheet = PlayerBullet.ParticleSheet;

            EndBoss.EndBossSheet = cSpriteSheet.Load("UFOBoss");
            EndBoss.MapUfoSheet = MapUfo.MapUfoSheet;
            EndBoss.LaserSheet = PlayerBullet.ParticleSheet;
            EndBossBullet.BulletSheet = PlayerBullet.ParticleSheet;

            // Both the title ship and the ending ship draw from the title ship sheet, which is
            // already loaded into the Main field.
            TitleScreenShip.TitleScreenShipSheet = TitleScreenShipSheet;
            EndingShip.EndingShipSheet = TitleScreenShipSheet;
            EndingShip.StarSheet = PlayerBullet.ParticleSheet;

            PowerUp.PowerupSheet = PlayerBullet.ParticleSheet;

            ShipPart.ShipPartSheet = cSpriteSheet.Load("shipPickups");

            MoonLift.LiftSheet = cSpriteSheet.Load("moonPlatforms");
            MoonLift.PlayerSheet = Player.PlayerSheet;
            LiftPowerSwitch.LiftPowerSwitchSheet = PlayerBullet.ParticleSheet;

            CheckPoint.CheckPointSheet = cSpriteSheet.Load("Checkpoint");

            LevelBeacon.LevelBeaconSheet = cSpriteSheet.Load("BeaconBase");
            LevelBeacon.BeaconBulbSheet = cSpriteSheet.Load("BeaconBulb");

            LevelRocket.RocketBaseSheet = cSpriteSheet.Load("RocketBase");
            LevelRocket.RocketPartsSheet = cSpriteSheet.Load("RocketParts");
            LevelRocket.PlayerSheet = Player.PlayerSheet;

            LevelRocketThrust.ParticleSheet = PlayerBullet.ParticleSheet;
            LevelRocketThrustSecondary.ParticleSheet = PlayerBullet.ParticleSheet;

            // CrashedRocketCollider shares the crashed ship sheet, so this load must stay above
            // that copy.
            CrashedShip.CrashedShipSheet = cSpriteSheet.Load("BrokenShips");
            CrashedRocketCollider.CrashedShipSheet = CrashedShip.CrashedShipSheet;

            LavaBubble.ParticleSheet = PlayerBullet.ParticleSheet;

            // The planet sheet is also the large asteroid sheet. MapAsteroid copies it further
            // down, so it must be loaded first.
            MapPlanet.MapPlanetSheet = cSpriteSheet.Load("objects2");
            MapPlanetAsteroid.AsteroidSheet = PlayerBullet.ParticleSheet;

            MapRocket.MapRocketSheet = cSpriteSheet.Load("shipMini");
            MapRocketBullet.ParticleSheet = PlayerBullet.ParticleSheet;
            MapAsteroid.MapAsteroidSheet = MapPlanet.MapPlanetSheet;
            MapAsteroid.SmallAsteroidSheet = PlayerBullet.ParticleSheet;

            // Doodads are registered with no type list, as are the particle and effect collections
            // below.
            Core.GameObjects.RegisterGameObjectCollection<Doodad>(100, 1);

            // Registration order follows the order of these calls. Lifts come before the player's
            // collection, and the player's comes before the enemies'.
            MoonLiftCollection = Core.GameObjects.RegisterGameObjectCollection<MoonLift>(500, 1, false, new List<Type>() { typeof(Player) });

            // The player gets his own collection because we want him to be partially updated before other collections
            Core.GameObjects.RegisterGameObjectCollection<PlayerBulletFlash>(20, 1);
            // This is the only registration that passes true as its third argument.
            PlayerCollection = Core.GameObjects.RegisterGameObjectCollection<Player>(1, 1, true);
            Core.GameObjects.RegisterGameObjectCollection<PlayerCorpse>(1, 1);
            Core.GameObjects.RegisterGameObjectCollection<HoverParticle>(1000, 1);

            // The first argument is 3 for player bullets, much smaller than the 100 to 1500 used
            // for most enemies and particles.
            PlayerBulletCollection = Core.GameObjects.RegisterGameObjectCollection<PlayerBullet>(3, 1);

            // Each type list names other object types paired with the registered type.
            // Player-hostile objects list Player, and enemies that can be shot also list
            // PlayerBullet.
            RedEnergyBulletCollection = Core.GameObjects.RegisterGameObjectCollection<RedEnergyBullet>(100, 1, false, new List<Type>() { typeof(Player) });
            Core.GameObjects.RegisterGameObjectCollection<PlayerBulletParticle>(1000, 1);
            Core.GameObjects.RegisterGameObjectCollection<EnemyDeathParticle>(1500, 1);

            // The map rocket gets its own singleton collection. The map-stage types below name
            // MapRocket and MapRocketBullet in their lists instead of Player.
            MapRocketCollection = Core.GameObjects.RegisterGameObjectCollection<MapRocket>(1, 1);
            MapRocketBulletCollection = Core.GameObjects.RegisterGameObjectCollection<MapRocketBullet>(100, 1);

            // EndBoss lists MapRocketBullet and can therefore be shot. Its bullets list only
            // MapRocket.
            Core.GameObjects.RegisterGameObjectCollection<EndBossBullet>(200, 1, false, new List<Type>() { typeof(MapRocket) });
            Core.GameObjects.RegisterGameObjectCollection<EndBoss>(1, 1, false, new List<Type>() { typeof(MapRocket), typeof(MapRocketBullet) });

            MapUFOCollection = Core.GameObjects.RegisterGameObjectCollection<MapUfo>(4, 1, false, new List<Type>() { typeof(MapRocket), typeof(MapRocketBullet) });

            Core.GameObjects.RegisterGameObjectCollection<MapUfoBullet>(20, 1, false, new List<Type>() { typeof(MapRocket) });

            Core.GameObjects.RegisterGameObjectCollection<LavaBurstEmitter>(200, 1);
            Core.GameObjects.RegisterGameObjectCollection<LavaBurst>(25, 1, false, new List<Type>() { typeof(Player) });

            // Pickups list only Player, so only the player is paired with them.
            PowerUpCollection = Core.GameObjects.RegisterGameObjectCollection<PowerUp>(250, 1, false, new List<Type>() { typeof(Player) });
            Core.GameObjects.RegisterGameObjectCollection<GenericParticle>(1000, 1);

            ShipPartCollection = Core.GameObjects.RegisterGameObjectCollection<ShipPart>(10, 1, false, new List<Type>() { typeof(Player) });

            MapPlanetAsteroidCollection = Core.GameObjects.RegisterGameObjectCollection<MapPlanetAsteroid>(45, 1);
            // MapPlanet is registered with a first argument of 9 and lists only MapRocket.
            // MapPlanetAsteroid has no type list.
            MapPlanetCollection = Core.GameObjects.RegisterGameObjectCollection<MapPlanet>(9, 1, false, new List<Type>() { typeof(MapRocket) });

            MapAsteroidCollection = Core.GameObjects.RegisterGameObjectCollection<MapAsteroid>(300, 1, false, new List<Type>() { typeof(MapRocket), typeof(MapRocketBullet) });

            GreenNoseBulletCollection = Core.GameObjects.RegisterGameObjectCollection<GreenNoseBullet>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });
            Core.GameObjects.RegisterGameObjectCollection<GreenNoseBulletParticle>(100, 1);

            // Rocco, MiniFloat and Swooper each include their own type in their list, unlike the
            // other enemies, which list only Player and PlayerBullet.
            Core.GameObjects.RegisterGameObjectCollection<Rocco>(100, 1, false, new List<Type>() { typeof(Player), typeof(Rocco), typeof(PlayerBullet) });

            GreenNoseCollection = Core.GameObjects.RegisterGameObjectCollection<GreenNose>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            CrabCollection = Core.GameObjects.RegisterGameObjectCollection<Crab>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            MiniFloatCollection = Core.GameObjects.RegisterGameObjectCollection<MiniFloat>(100, 1, false, new List<Type>() { typeof(Player), typeof(MiniFloat), typeof(PlayerBullet) });

            SwooperCollection = Core.GameObjects.RegisterGameObjectCollection<Swooper>(100, 1, false, new List<Type>() { typeof(Player), typeof(Swooper), typeof(PlayerBullet) });
            Core.GameObjects.RegisterGameObjectCollection<Shark>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });
            Core.GameObjects.RegisterGameObjectCollection<Charger>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            WallBugCollection = Core.GameObjects.RegisterGameObjectCollection<WallBug>(200, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });
            WallBugBulletCollection = Core.GameObjects.RegisterGameObjectCollection<WallBugBullet>(100, 1, false, new List<Type>() { typeof(Player) });
            Core.GameObjects.RegisterGameObjectCollection<WallBugBulletParticle>(1000, 1);
            CaterpillarCollection = Core.GameObjects.RegisterGameObjectCollection<Caterpillar>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            Core.GameObjects.RegisterGameObjectCollection<JumboFloater>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });
            Core.GameObjects.RegisterGameObjectCollection<JumboFloaterBullet>(25, 1, false, new List<Type>() { typeof(Player) });
            Core.GameObjects.RegisterGameObjectCollection<JumboFloaterBulletParticle>(1000, 1);

            // ThwompWorm is the only registration that passes a fifth argument, true.
            ThwompWormCollection = Core.GameObjects.RegisterGameObjectCollection<ThwompWorm>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) }, true);
            LampreyCollection = Core.GameObjects.RegisterGameObjectCollection<Lamprey>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            TurretBugCollection = Core.GameObjects.RegisterGameObjectCollection<TurretBug>(100, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });

            // The boss is a singleton collection that is hit by Player and PlayerBullet, while its
            // bullets list only Player.
            Core.GameObjects.RegisterGameObjectCollection<ThwompWormBoss>(1, 1, false, new List<Type>() { typeof(Player), typeof(PlayerBullet) });
            Core.GameObjects.RegisterGameObjectCollection<ThwompWormBossBullet>(10, 1, false, new List<Type>() { typeof(Player) });
            Core.GameObjects.RegisterGameObjectCollection<LavaBubble>(1000, 1);

            CheckPointCollection = Core.GameObjects.RegisterGameObjectCollection<CheckPoint>(10, 1, false, new List<Type>() { typeof(Player) });
            // Beacon, crashed rocket collider and level rocket are single-object collections that
            // list only Player.
            Core.GameObjects.RegisterGameObjectCollection<LevelBeacon>(1, 1, false, new List<Type>() { typeof(Player) });

            Core.GameObjects.RegisterGameObjectCollection<CrashedShip>(2, 1);
            Core.GameObjects.RegisterGameObjectCollection<CrashedRocketCollider>(1, 1, false, new List<Type>() { typeof(Player) });

            Core.GameObjects.RegisterGameObjectCollection<LevelRocket>(1, 1, false, new List<Type>() { typeof(Player) });

            Core.GameObjects.RegisterGameObjectCollection<LevelRocketThrust>(1000, 1);
            Core.GameObjects.RegisterGameObjectCollection<LevelRocketThrustSecondary>(1000, 1);

            // The lift power switch lists PlayerBullet but not Player.
            Core.GameObjects.RegisterGameObjectCollection<LiftPowerSwitch>(100, 1, false, new List<Type>() { typeof(PlayerBullet) });

            // Only the title screen ship's collection is kept in a field. The ending ship's
            // collection is registered but its handle is not stored.
            TitleScreenShipCollection = Core.GameObjects.RegisterGameObjectCollection<TitleScreenShip>(1, 1);
            Core.GameObjects.RegisterGameObjectCollection<EndingShip>(1, 1);
        }

        #endregion
	}
}
