namespace ZenlaTec.Mods.Covenant.Traits { public class CovenantSiegeCloseoutFixture { } }
