namespace HowToFishMon
{
    // One attack's outcome from Combat.Calc.
    public struct HitResult
    {
        public bool Crit;
        public int Damage;
        public float Eff;
        public bool Missed;
    }
}
