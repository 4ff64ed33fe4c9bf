using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace PelteTix.Core;

/// <summary>
/// Reads and writes a propellant's measured burn-rate points as an XML block embedded
/// inside its existing XmlElement - additive and backward-compatible: a propellant saved
/// without the block reads back with an empty list.
/// </summary>
public static class BurnRateDataXml
{
    /// <summary>The element the point list is stored under.</summary>
    public const string ListElement = "BurnRateData";
    /// <summary>The element each individual measured point is stored under.</summary>
    public const string PointElement = "Point";

    /// <summary>
    /// Write the point list onto an already-structurally-valid propellant element, appended as
    /// its own child element under the propellant. Does nothing when there are no points - an
    /// absent element reads back as an empty list, not an error.
    /// </summary>
    public static void Write(XmlDocument doc, XmlElement propellantElement, Propellant p)
    {
        if (doc == null || propellantElement == null || p == null) return;
        // With nothing to write no empty list element is created, so reading back gives null and
        // leaves the propellant's default list in place.
        if (p.BurnRateData == null || p.BurnRateData.Count == 0) return;

        // Pressure in Pa is rounded to 4 decimals, while the small SI values in m and s keep 8,
        // enough for rates and webs of a few millimetres. The invariant culture keeps the decimal
        // point the same in every locale.
        string R4(double v) => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);
        string R8(double v) => Math.Round(v, 8).ToString(CultureInfo.InvariantCulture);

        var list = doc.CreateElement(ListElement);
        foreach (var pt in p.BurnRateData)
        {
            if (pt == null) continue;
            var el = doc.CreateElement(PointElement);
            el.SetAttribute("Pressure", R4(pt.Pressure));          // Pa
            el.SetAttribute("Rate", R8(pt.Rate));                   // m/s
            el.SetAttribute("Web", R8(pt.Web));                     // m
            el.SetAttribute("BurnTime", R8(pt.BurnTime));           // s
            el.SetAttribute("ThroatDia", R8(pt.ThroatDia));         // m
            el.SetAttribute("Source", pt.Source ?? "");
            el.SetAttribute("Motor", pt.Motor ?? "");
            el.SetAttribute("Date", pt.Date ?? "");
            // A null Method is written as WebAverage, matching the default on read, so saving and
            // reloading a point does not change its method.
            el.SetAttribute("Method", pt.Method ?? "WebAverage");
            el.SetAttribute("Include", pt.Include ? "1" : "0");
            if (!string.IsNullOrEmpty(pt.Notes)) el.SetAttribute("Notes", pt.Notes);
            list.AppendChild(el);
        }
        propellantElement.AppendChild(list);
    }

    /// <summary>
    /// Read the point list back into <see cref="Propellant.BurnRateData"/>. A propellant saved
    /// before this existed simply has no element and keeps its empty default.
    /// </summary>
    public static void Read(XmlElement propellantElement, Propellant p)
    {
        if (p == null) return;
        var list = ReadPoints(propellantElement);
        // An absent block leaves the existing list alone instead of replacing it with an empty
        // one.
        if (list != null) p.BurnRateData = list;
    }

    /// <summary>
    /// Just the point list, without touching any <see cref="Propellant"/>. Returns null
    /// when the element is absent entirely.
    /// </summary>
    public static List<BurnRateDataPoint> ReadPoints(XmlElement propellantElement)
    {
        if (propellantElement == null) return null;

        XmlElement listEl = null;
        foreach (var child in propellantElement.ChildNodes)
        {
            // Only the first matching block is read; any later BurnRateData elements are ignored.
            if (child is XmlElement el && el.Name == ListElement)
            {
                listEl = el;
                break;
            }
        }
        if (listEl == null) return null;

        var list = new List<BurnRateDataPoint>();
        foreach (var child in listEl.ChildNodes)
        {
            // Text nodes, comments and unknown elements inside the block are skipped, not treated
            // as errors.
            if (!(child is XmlElement el) || el.Name != PointElement) continue;
            var pt = new BurnRateDataPoint
            {
                Pressure = ReadDouble(el, "Pressure"),
                Rate = ReadDouble(el, "Rate"),
                Web = ReadDouble(el, "Web"),
                BurnTime = ReadDouble(el, "BurnTime"),
                ThroatDia = ReadDouble(el, "ThroatDia"),
                Source = el.GetAttribute("Source"),
                Motor = el.GetAttribute("Motor"),
                Date = el.GetAttribute("Date"),
                Notes = el.GetAttribute("Notes"),
            };
            // An element without Method/Include still reads in sensibly, with the same
            // defaults a fresh point carries.
            string method = el.GetAttribute("Method");
            pt.Method = string.IsNullOrWhiteSpace(method) ? "WebAverage" : method;
            string include = el.GetAttribute("Include");
            // A missing Include counts as included, matching a fresh point. Only "1" or "true" in
            // any case is accepted as included; any other value excludes the point.
            pt.Include = string.IsNullOrWhiteSpace(include) || include == "1"
                         || string.Equals(include, "true", StringComparison.OrdinalIgnoreCase);

            // A point stored without a Rate gets one derived from its web and burn time,
            // rather than being dropped from every fit as Rate=0.
            if (pt.Rate <= 0) pt.RecomputeRateFromWeb();
            // The recompute is done after Web and BurnTime are set, so it uses the stored values.
            // A point is added even if its rate stays 0, and the fittability filter then keeps it
            // out of fits.
            list.Add(pt);
        }
        return list;
    }

    private static double ReadDouble(XmlElement el, string name)
    {
        string s = el.GetAttribute(name);
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // A missing or unparseable value reads as 0, which the checks elsewhere treat as "not
        // recorded" rather than as a real zero.
        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
