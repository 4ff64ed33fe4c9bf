namespace PelteTix.UI.Session
{
    /// <summary>What <see cref="PropellantThermoRegeneration.Decide"/> says about regenerating a propellant's thermal values.</summary>
    public enum ThermoRegenerationDecision
    {
        /// <summary>The propellant has no ingredient list to compute from.</summary>
        NoRecipe,
        /// <summary>Regenerate without asking.</summary>
        Proceed,
        /// <summary>The current values may have been set by hand; ask before replacing them.</summary>
        AskFirst,
    }
}
