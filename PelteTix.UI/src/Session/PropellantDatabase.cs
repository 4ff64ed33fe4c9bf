using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.Session;

/// <summary>
/// The user's propellant library: PelteTix\propellants.xml under the user's ApplicationData
/// folder. Each propellant is a &lt;Propellant&gt; element laid out as a motor file stores the
/// propellant of a grain (the same attributes, PVP children, Notes, thermochemistry and measured
/// burn-rate data), under one &lt;Propellants&gt; root.
/// </summary>
public static class PropellantDatabase
{
    private const string RootElement = "Propellants";
    private const string PropellantElement = "Propellant";

    /// <summary>ISPStar (s) times this gives C* (ft/s), as motor files read it.</summary>
    private const double CStarPerIspStar = 32.174;

    /// <summary>Recomputed on every access, like the settings file's path.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "propellants.xml");

    /// <summary>
    /// Never throws. A missing file is an empty library; an unreadable one is logged and also
    /// gives an empty library. <paramref name="missingCStar"/> names the propellants whose C*
    /// field held something that is not a number, with no ISPStar to compute one from: their C*
    /// loads as 0.
    /// </summary>
    public static List<Propellant> Load(string path, out IReadOnlyList<string> missingCStar)
    {
        var propellants = new List<Propellant>();
        var missing = new List<string>();
        missingCStar = missing;
        if (!File.Exists(path)) return propellants;
        try
        {
            var doc = new XmlDocument();
            doc.Load(path);
            if (doc.DocumentElement == null) return propellants;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement el && el.Name == PropellantElement)
                {
                    propellants.Add(Read(el, missing));
                }
            }
        }
        catch (Exception ex)
        {
            propellants.Clear();
            missing.Clear();
            ActivityLog.Log("Propellant", "Could not read the propellant database " + path + " (" + ex.GetType().Name + ": " + ex.Message + ") - starting with an empty library.");
        }
        return propellants;
    }

    /// <summary>
    /// Rewrites the whole library. Failures are only logged, as with the settings file; the
    /// in-memory list stays in use.
    /// </summary>
    public static void Save(string path, IEnumerable<Propellant> propellants)
    {
        try
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement(RootElement);
            doc.AppendChild(root);
            foreach (Propellant p in propellants)
            {
                root.AppendChild(Write(doc, p));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            doc.Save(path);
        }
        catch (Exception ex)
        {
            ActivityLog.Log("Propellant", "Could not save the propellant database to " + path + " (" + ex.GetType().Name + ": " + ex.Message + ") - this run's propellant changes will not persist.");
        }
    }

    /// <summary>Full round-trip precision: the library is rewritten often and must not drift.</summary>
    private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static XmlElement Write(XmlDocument doc, Propellant p)
    {
        XmlElement el = doc.CreateElement(PropellantElement);
        el.SetAttribute("Name", p.Name);
        el.SetAttribute("Density", F(p.Density));
        el.SetAttribute("CStar", F(p.CStar));
        if (p.ISPStar != 0) el.SetAttribute("ISPStar", F(p.ISPStar));
        el.SetAttribute("BallisticA", F(p.GetBallisticA(-1)));
        el.SetAttribute("BallisticN", F(p.GetBallisticN(-1)));
        el.SetAttribute("SpecificHeatRatio", F(p.SpecificHeatRatio));
        el.SetAttribute("MolarMass", F(p.MolarMass));
        el.SetAttribute("CombustionTemp", F(p.GetCombustionTemp(-1)));
        WriteOverride(el, "ErosiveBetaOverride", p.ErosiveBetaOverride);
        WriteOverride(el, "ErosiveViscosityOverride", p.ErosiveViscosityOverride);
        WriteOverride(el, "ErosivePrandtlOverride", p.ErosivePrandtlOverride);
        WriteOverride(el, "ErosiveSurfaceTempOverride", p.ErosiveSurfaceTempOverride);
        WriteOverride(el, "ErosiveSolidSpecificHeatOverride", p.ErosiveSolidSpecificHeatOverride);
        WriteOverride(el, "ErosiveCombustionTempOverride", p.ErosiveCombustionTempOverride);
        WriteOverride(el, "ErosiveRoughnessOverride", p.ErosiveRoughnessOverride);

        PropellantThermoXml.Write(doc, el, p);
        BurnRateDataXml.Write(doc, el, p);

        if (p.PVPs != null)
        {
            foreach (Pvp pvp in p.PVPs)
            {
                XmlElement pvpEl = doc.CreateElement("PVP");
                pvpEl.SetAttribute("PcHigh", F(pvp.PcHigh));
                pvpEl.SetAttribute("PcLow", F(pvp.PcLow));
                pvpEl.SetAttribute("A", F(pvp.A));
                pvpEl.SetAttribute("N", F(pvp.N));
                pvpEl.SetAttribute("ISPChar", F(pvp.ISPChar));
                pvpEl.SetAttribute("CombustionTemp", F(pvp.CombustionTemp));
                pvpEl.SetAttribute("SpecificHeatRatio", F(pvp.SpecificHeatRatio));
                pvpEl.SetAttribute("MolarMass", F(pvp.MolarMass));
                el.AppendChild(pvpEl);
            }
        }

        XmlElement notes = doc.CreateElement("Notes");
        notes.InnerText = p.Notes ?? "";
        el.AppendChild(notes);
        return el;
    }

    private static void WriteOverride(XmlElement el, string name, double? value)
    {
        if (value.HasValue) el.SetAttribute(name, F(value.Value));
    }

    /// <summary>
    /// Values that are absent or not numbers keep the propellant's defaults, so one damaged
    /// field costs that field only.
    /// </summary>
    private static Propellant Read(XmlElement el, List<string> missingCStar)
    {
        // Loading stays set while the values are filled in, as for an imported propellant.
        var p = new Propellant { Name = el.GetAttribute("Name"), Loading = true };
        if (TryNumber(el, "Density", out double v)) p.Density = v;

        // C* comes first; the legacy ISPStar (seconds) converts to it when C* is not a number.
        bool hasIspStar = TryNumber(el, "ISPStar", out double ispStar);
        if (hasIspStar) p.ISPStar = ispStar;
        if (TryNumber(el, "CStar", out v))
        {
            p.CStar = v;
        }
        else if (hasIspStar)
        {
            p.CStar = CStarPerIspStar * ispStar;
        }
        else
        {
            p.CStar = 0;
            if (el.GetAttribute("CStar").Trim() != "") missingCStar.Add(p.Name);
        }

        if (TryNumber(el, "BallisticA", out v)) p.SetBallisticA(-1, v);
        if (TryNumber(el, "BallisticN", out v)) p.SetBallisticN(-1, v);
        if (TryNumber(el, "SpecificHeatRatio", out v)) p.SpecificHeatRatio = v;
        if (TryNumber(el, "MolarMass", out v)) p.MolarMass = v;
        if (TryNumber(el, "CombustionTemp", out v)) p.SetCombustionTemp(-1, v);
        p.ErosiveBetaOverride = ReadOverride(el, "ErosiveBetaOverride");
        p.ErosiveViscosityOverride = ReadOverride(el, "ErosiveViscosityOverride");
        p.ErosivePrandtlOverride = ReadOverride(el, "ErosivePrandtlOverride");
        p.ErosiveSurfaceTempOverride = ReadOverride(el, "ErosiveSurfaceTempOverride");
        p.ErosiveSolidSpecificHeatOverride = ReadOverride(el, "ErosiveSolidSpecificHeatOverride");
        p.ErosiveCombustionTempOverride = ReadOverride(el, "ErosiveCombustionTempOverride");
        p.ErosiveRoughnessOverride = ReadOverride(el, "ErosiveRoughnessOverride");

        PropellantThermoXml.Read(el, p);
        BurnRateDataXml.Read(el, p);

        foreach (XmlNode child in el.ChildNodes)
        {
            if (child is not XmlElement childEl) continue;
            if (childEl.Name == "Notes")
            {
                p.Notes = childEl.InnerText;
            }
            else if (childEl.Name == "PVP")
            {
                var pvp = new Pvp();
                if (TryNumber(childEl, "PcHigh", out v)) pvp.PcHigh = v;
                if (TryNumber(childEl, "PcLow", out v)) pvp.PcLow = v;
                if (TryNumber(childEl, "A", out v)) pvp.A = v;
                if (TryNumber(childEl, "N", out v)) pvp.N = v;
                if (TryNumber(childEl, "ISPChar", out v)) pvp.ISPChar = v;
                if (TryNumber(childEl, "CombustionTemp", out v)) pvp.CombustionTemp = v;
                if (TryNumber(childEl, "SpecificHeatRatio", out v)) pvp.SpecificHeatRatio = v;
                if (TryNumber(childEl, "MolarMass", out v)) pvp.MolarMass = v;
                p.PVPs.Add(pvp);
            }
        }
        p.Loading = false;
        return p;
    }

    private static double? ReadOverride(XmlElement el, string name) =>
        TryNumber(el, name, out double v) ? v : null;

    /// <summary>Invariant culture with thousands separators, as motor files are read.</summary>
    private static bool TryNumber(XmlElement el, string name, out double value) =>
        double.TryParse(el.GetAttribute(name), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
}
