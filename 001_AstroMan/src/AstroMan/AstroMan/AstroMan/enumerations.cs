namespace AstroMan
{
    public delegate void dEventComplete();

    public enum eCaterpillarAction { Crawl, RollUp, Roll, UnRoll }

    public enum eChargerAction { Stand, Walk, Hit, Charge }

    public enum eCrabAction { CeilingHang, CeilingShoot, CeilingWait, Fall, Walk, WalkShoot }

    public enum eEndBossAction { None, Move, PrepareUfos, LaunchUfos, PrepareTurrets, FireLasers, SpinLasers, Die }

    public enum eGameDifficulty { Hard, Normal, Easy }

    public enum eGreenNoseAction { Walk, Crouch, Stand, CrouchShoot, StandShoot }

    public enum eJumboFloaterAction { Float, Hit, MovingAway }

    public enum eLampreyAction { Stand, Walk }

    public enum eLevelBeaconAction { Off, TurnOn, On, Flicker }

    public enum eLevelRocketAction { Landing, DeployLift, Landed, RetractLift, TakingOff }

    public enum eLiftDirection { None, Left, Up, Right, Down }

    public enum eMapUfoAction { Spin, Tilt, FinishTilt }

    public enum eMiniFloatAction { Float, Turn1, Turn2 }

    public enum ePlanetType { Moon, Night, Fire }

    public enum ePowerUp { Spring, Hover, Heart, Health, Energy, SmallHealth, SmallEnergy }

    public enum eRoccoAction { Walk, GetDown, StayDown, GetUp, Jumping }

    public enum eSharkAction { Stand, Run, SlowDown }

    public enum eShipPart { Thruster, Gun, Scanner, WarpDriveA, WarpDriveB }

    public enum eSpentItemType { CheckPoint, QuarterHeart, SpringJump, ShipPart }

    public enum eSwooperAction { Float, TurnA1, TurnA2, TurnB1, TurnB2 }

    public enum eThwompWormAction { Wait, Thwomp, WaitForIt, Retract }

    public enum eTitleScreenShipAction { Hover, EnterOrbit, CrashLand }

    public enum eTurretBugAction { Walk, Chatter, Fire }

    public enum eWallBugAction { Walk, Shoot }

    public enum eWallBugOrientation { Up, Left, Down, Right }
}
