using System;
using System.Collections.Generic;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium
{
    /// <summary>
    /// Specific thermodynamic quantities of every candidate product at a given
    /// temperature, for gases and condensed phases alike. The values are computed
    /// once per temperature, so a solver does not evaluate the polynomials in its
    /// inner loop.
    /// </summary>
    internal sealed class ProductThermoState
    {
        private readonly ProductSet _products;

        public double TemperatureK { get; private set; }

        /// <summary>Cp / R per product species.</summary>
        public double[] CpOverR { get; }

        /// <summary>Ĥ = H / (R*T) per product species - gases and condensed phases on one basis.</summary>
        public double[] EnthalpyOverRT { get; }

        /// <summary>S / R per product species, at the standard-state pressure.</summary>
        public double[] EntropyOverR { get; }

        /// <summary>Internal energy per mole, divided by R*T: h/RT - 1 for gases (ideal-gas law, PV = nRT), h/RT for condensed phases.</summary>
        public double[] EnergyOverRT { get; }

        /// <summary>Cv / R per product species: Cp / R - 1 for gases, Cp / R for condensed phases.</summary>
        public double[] CvOverR { get; }

        public ProductThermoState(ProductSet products)
        {
            _products = products ?? throw new ArgumentNullException(nameof(products));
            int n = products.Species.Count;
            CpOverR = new double[n];
            CvOverR = new double[n];
            EnthalpyOverRT = new double[n];
            EntropyOverR = new double[n];
            EnergyOverRT = new double[n];
            // NaN marks "not yet evaluated". Until EvaluateAt runs, EnthalpyJPerKg returns NaN.
            TemperatureK = double.NaN;
        }

        /// <summary>
        /// Evaluates the specific quantities of every candidate product at the given temperature.
        /// Without <paramref name="includeCondensed"/> only the gases are evaluated; condensed
        /// phases keep their last evaluated values.
        /// </summary>
        public void EvaluateAt(double temperatureK, bool includeCondensed = true)
        {
            if (temperatureK <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(temperatureK),
                    temperatureK, "Temperature must be positive (the fits contain 1/T and ln T terms).");
            }

            TemperatureK = temperatureK;
            // Without condensed phases only the gas prefix is evaluated. This relies on ProductSet
            // putting gases first.
            int n = includeCondensed ? _products.Species.Count : _products.GasCount;
            for (int i = 0; i < n; i++)
            {
                CurveFitInterval interval = ThermoFunctions.IntervalForExtrapolated(_products.Species[i], temperatureK);
                CpOverR[i] = ThermoFunctions.CpOverR(interval, temperatureK);
                CvOverR[i] = _products.IsGas(i) ? CpOverR[i] - 1.0 : CpOverR[i];     // ideal gas: Cv = Cp - R, per mole
                EnthalpyOverRT[i] = ThermoFunctions.EnthalpyOverRT(interval, temperatureK);
                EntropyOverR[i] = ThermoFunctions.EntropyOverR(interval, temperatureK);
                EnergyOverRT[i] = _products.IsGas(i) ? EnthalpyOverRT[i] - 1.0 : EnthalpyOverRT[i]; // per mole
            }
        }

        /// <summary>Mixture enthalpy H = sum of n_i * h_i, in J/kg of mixture.</summary>
        public double EnthalpyJPerKg(IReadOnlyList<double> amounts)
        {
            if (amounts == null) throw new ArgumentNullException(nameof(amounts));
            double sum = 0.0;
            // The amounts must follow the ProductSet species order, with no more entries than
            // products.
            for (int i = 0; i < amounts.Count; i++) sum += amounts[i] * EnthalpyOverRT[i];
            // 8.31451 is R in J/(mol*K), and 1000 turns per-gram amounts into per-kg. Example:
            // 0.01 mol/g at H/RT = -10 and 3000 K gives -0.1 * 3000 * 8.31451 * 1000, about
            // -2.49e6 J/kg.
            return sum * TemperatureK * 8.31451 * 1000.0;
        }

        /// <summary>
        /// Mixture entropy with ideal gas mixing:
        /// S = sum over gases of n_i * (S_i/R - ln n_i - ln(p / n_gas)) plus sum over
        /// condensed phases of n_i * S_i/R, times R, in J/(kg*K).
        /// </summary>
        public double EntropyJPerKgK(IReadOnlyList<double> amounts, double totalGasMoles, double pressureBar)
        {
            if (amounts == null) throw new ArgumentNullException(nameof(amounts));
            if (totalGasMoles <= 0.0) throw new ArgumentOutOfRangeException(nameof(totalGasMoles));
            if (pressureBar <= 0.0) throw new ArgumentOutOfRangeException(nameof(pressureBar));

            // ln(p / n_gas) folds the mole-fraction and pressure terms together: S/R -
            // ln(n_i/n_gas) - ln p equals S/R - ln n_i - ln(p/n_gas). Pressure is in bar.
            double pressureUndo = Math.Log(pressureBar / totalGasMoles);
            double sum = 0.0;
            for (int i = 0; i < amounts.Count; i++)
            {
                // Zero and negative amounts are skipped, which keeps ln n_i defined.
                if (amounts[i] <= 0.0) continue;
                sum += _products.IsGas(i)
                    ? amounts[i] * (EntropyOverR[i] - Math.Log(amounts[i]) - pressureUndo)
                    : amounts[i] * EntropyOverR[i];
            }
            return sum * 8.31451 * 1000.0;
        }
    }
}
