using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>How much of one product species an equilibrium holds.</summary>
public sealed class ProductAmount
{
    public Species Species { get; }

    /// <summary>Moles of this species per unit mass of reactant, on the solver's amount basis.</summary>
    public double MolesPerKg { get; }

    /// <summary>Share of all product moles, gas and condensed.</summary>
    public double MoleFraction { get; }

    /// <summary>Share of the gas moles; zero for a condensed phase.</summary>
    public double GasMoleFraction { get; }

    /// <summary>Share of the product mass.</summary>
    public double MassFraction { get; }

    public ProductAmount(Species species, double molesPerKg, double moleFraction, double gasMoleFraction, double massFraction)
    {
        Species = species;
        MolesPerKg = molesPerKg;
        MoleFraction = moleFraction;
        GasMoleFraction = gasMoleFraction;
        MassFraction = massFraction;
    }

    public override string ToString() => $"{Species.Name} {MoleFraction:0.####}";
}
