/*
 * Declares the game's shared enumerations, a callback delegate with no arguments, and a few groups
 * of integer constants. Most enums take implicit values from zero in declaration order, so
 * reordering their members changes the numbers they stand for. Several enums instead pin explicit
 * values.
 */
namespace AstroMan
{
    /// <summary>
    /// A callback that takes no arguments and returns nothing.
    /// </summary>
    public delegate void dEventComplete();

    /// <summary>
    /// The values are explicit and have gaps, so each member keeps its exact number rather than its
    /// position.
    /// </summary>
    public enum eAnimation { EnergyPowerup = 0, HealthPowerup = 1, HeartPowerup = 2, HoverPowerup = 22, SpringPowerup = 23, PlayerBulletFlashAnimation = 35, HealthPowerupSmall = 38, EnergyPowerupSmall = 39, SmokeParticleAnimationIndex = 56 }

    public enum eCaterpillarAction { Crawl, RollUp, Roll, UnRoll }

    public enum eChargerAction { Stand, Walk, Hit, Charge }

    public enum eCrabAction { CeilingHang, CeilingShoot, CeilingWait, Fall, Walk, WalkShoot }

    public enum eEndBossAction { None, Move, PrepareUfos, LaunchUfos, PrepareTurrets, FireLasers, SpinLasers, Die }

    /// <summary>
    /// The implicit values are Hard = 0, Normal = 1 and Easy = 2, so a lower number means a harder
    /// setting.
    /// </summary>
    public enum eGameDifficulty { Hard, Normal, Easy }

    public enum eGreenNoseAction { Walk, Crouch, Stand, CrouchShoot, StandShoot }

    /// <summary>
    /// These explicit values do not follow eGreenNoseAction's order: casting eGreenNoseAction.Stand
    /// (2) to this type gives StandShoot.
    /// </summary>
    public enum eGreenNoseAnimation { Walk = 0, Crouch = 1, StandShoot = 2, Stand = 3, CrouchShoot = 4 }

    public enum eJumboFloaterAction { Float, Hit, MovingAway }

    public enum eJumboFloaterAnimation { Float, Hit, Tentacle }

    public enum eLampreyAction { Stand, Walk }

    public enum eLevelBeaconAction { Off, TurnOn, On, Flicker }

    /// <summary>
    /// Bulb_Off is set to 1, the same value as Turn_On.
    /// </summary>
    public enum eLevelBeaconAnimations { Static_Off, Turn_On, Static_On, Static_Flicker, Bulb_Off = 1 }

    public enum eLevelRocketAction { Landing, DeployLift, Landed, RetractLift, TakingOff }

    /// <summary>
    /// None is 0, the default value of any unset field of this type.
    /// </summary>
    public enum eLiftDirection { None, Left, Up, Right, Down }

    public enum eMapUfoAction { Spin, Tilt, FinishTilt }

    public enum eMiniFloatAction { Float, Turn1, Turn2 }

    public enum ePlanetType { Moon, Night, Fire }

    public enum ePlayerSprite { Front = 21 }

    public enum ePowerUp { Spring, Hover, Heart, Health, Energy, SmallHealth, SmallEnergy }

    public enum eRoccoAction { Walk, GetDown, StayDown, GetUp, Jumping }

    public enum eRocketPartType { Nose, Interior, Door, LiftBase, Thruster, GunPod }

    public enum eSharkAction { Stand, Run, SlowDown }

    public enum eShipPart { Thruster, Gun, Scanner, WarpDriveA, WarpDriveB }

    public enum eSpentItemType { CheckPoint, QuarterHeart, SpringJump, ShipPart }

    public enum eSwooperAction { Float, TurnA1, TurnA2, TurnB1, TurnB2 }

    public enum eThwompWormAction { Wait, Thwomp, WaitForIt, Retract }

    public enum eTitleScreenShipAction { Hover, EnterOrbit, CrashLand }

    public enum eTurretBugAction { Walk, Chatter, Fire }

    public enum eTurretBugAnim { Walk, Chatter, Fire }

    public enum eWallBugAction { Walk, Shoot }

    public enum eWallBugOrientation { Up, Left, Down, Right }

    public enum MapLevels { Map = 2, EndStage = 4 }

    public enum seLampreyAnimations { Stand, Walk, StandToIdle, WalkToIdle, StandToWalk, IdleToWalk, IdleToStand }

    public enum seTongueAnimations { Tip, Normal }

    /// <summary>
    /// The enum is nested, so code refers to it as cMapUfoSheet.eAnimationSequence.
    /// </summary>
    public static class cMapUfoSheet { public enum eAnimationSequence { NoFlip, Tilt, FinishTilt } }

    /// <summary>
    /// ToBlack and FromBlack are 1 and -1, the same size with opposite signs.
    /// </summary>
    public static class FadeToBlackModes { public const int ToBlack = 1, FromBlack = -1; }

    /// <summary>
    /// None is -1, which leaves 0 for DifficultyLevel.
    /// </summary>
    public static class SubMenuModes { public const int None = -1, DifficultyLevel = 0; }
}
