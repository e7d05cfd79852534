namespace WardMeBruh.Models
{
    /// <summary>
    /// The stretch of a ray, from Start to End distance, that lies inside one coverage circle.
    /// </summary>
    public readonly struct CoverageInterval
    {
        public readonly float Start;
        public readonly float End;

        public CoverageInterval(float start, float end)
        {
            Start = start;
            End = end;
        }
    }
}
