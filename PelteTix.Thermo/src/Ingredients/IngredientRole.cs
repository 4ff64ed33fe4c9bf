namespace PelteTix.Thermo.Ingredients;

/// <summary>The functional role a propellant ingredient plays in the binary.</summary>
public enum IngredientRole
{
    /// <summary>
    /// Listed first, so Other is the default value of an unset role.
    /// </summary>
    Other,
    Oxidizer,
    Fuel,
    Binder,
    Curative,
    Plasticizer,
    Metal,
    Additive,
}
