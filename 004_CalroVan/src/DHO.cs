namespace CalroVan
{
    /// <summary>
    /// Number of timing channels a logger offers, passed to the Capabilities constructor.
    /// ExternalTrigger: one timing input (the E1L, also for a chain of them in GetCapabilities).
    /// Continuous: the two digital inputs A and B, which every other logger has.
    /// </summary>
    public static class DHO
    {
        public const int ExternalTrigger = 1;
        public const int Continuous = 2;
    }
}
