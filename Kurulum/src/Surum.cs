namespace JalreNor.EArsiv { static class Surum { public const string Metin = "2.1.0"; } }
