namespace Law
{
    // One place for what a crime COUNTS FOR: its severity, fine, heat and the rung an
    // encounter opens on.
    public static class Offences
    {
        /// <summary>
        /// At severity 0 an arrest that times out is given up, and flight from arrest is not
        /// fought. A single Theft adds fine 40, past wantedFine 30, so it alone makes a character
        /// wanted once any settled grace is over.
        /// </summary>
        public static int Severity(Offence o) => o switch   // how serious the offence is
        {
            Offence.Trespass or Offence.Curfew or Offence.SteelDrawn or Offence.RecklessShot => 0,
            Offence.Restricted or Offence.Brawl or Offence.Lockpicking or Offence.Theft or Offence.Pickpocket => 1,
            Offence.Assault => 2,
            Offence.Murder or Offence.Resisting => 3,
            _ => 0,
        };

        // What putting it right costs.
        public static int Fine(Offence o) => o switch
        {
            Offence.Trespass => 6,
            Offence.Restricted => 20,
            Offence.Curfew => 8,
            Offence.SteelDrawn => 6,
            Offence.RecklessShot => 10,
            Offence.Brawl => 16,
            Offence.Lockpicking => 40,
            Offence.Theft => 40,
            Offence.Pickpocket => 40,
            Offence.Assault => 100,
            Offence.Murder => 400,
            Offence.Resisting => 60,
            _ => 0,
        };

        // Heat added by one charge.
        public static float Heat(Offence o) => o switch
        {
            Offence.Trespass => 0.4f,
            Offence.Restricted => 1f,
            Offence.Curfew => 0.4f,
            Offence.SteelDrawn => 0.3f,
            Offence.RecklessShot => 0.5f,
            Offence.Brawl => 1f,
            Offence.Lockpicking => 2f,
            Offence.Theft => 2f,
            Offence.Pickpocket => 2f,
            Offence.Assault => 5f,
            Offence.Murder => 10f,
            Offence.Resisting => 4f,
            _ => 0f,
        };

        /// <summary>
        /// Every violent offence has severity 2 or more, so each is also Done. Committing one
        /// starts the violent window and cancels any yielding.
        /// </summary>
        public static bool Violent(Offence o)
            => o == Offence.Assault || o == Offence.Murder || o == Offence.Resisting;

        // Offences against a place rather than a person.
        public static bool OfPlace(this Offence o) => o == Offence.Trespass || o == Offence.Restricted || o == Offence.Curfew;

        // A deed actually done, not a place entered or a brawl.
        public static bool Done(Offence o) => Severity(o) >= 1 && o != Offence.Restricted && o != Offence.Brawl;

        // The rung a fresh encounter opens on.
        public static Rung Opening(Offence o, bool lawman) => lawman switch
        {
            true => o switch
            {
                Offence.Brawl => Rung.Order,
                Offence.Lockpicking or Offence.Theft or Offence.Pickpocket => Rung.Arrest,
                Offence.Assault or Offence.Murder => Rung.Threaten,
                Offence.Resisting => Rung.Attack,
                _ => Rung.Warn,
            },
            _ => Done(o) || Violent(o) ? Rung.Order : Rung.Warn,   // an ordinary person never opens past an order
        };

        // Which of two offences is worse: severity first, then heat.
        public static Offence Worse(Offence a, Offence b)
        {
            // On equal severity and equal heat the first argument wins, so Worse(Theft,
            // Pickpocket) is Theft.
            int sa = Severity(a), sb = Severity(b);
            if (sa != sb) return sa > sb ? a : b;
            return Heat(a) >= Heat(b) ? a : b;       // equal severity: more heat wins
        }
    }
}
