/*
 * Reads the video adapter names from WMI (Win32_VideoController) and turns them into a verdict on
 * whether to use dgVoodoo. A recognised discrete card always wins over a flagged integrated GPU.
 * ApplyConfState then writes that choice as the DisableAndPassThru value in the game folder's
 * dgVoodoo.conf. GetPrimaryGpuName repeats the same WMI query for diagnostics. Errors during the
 * query or the file write are caught and reported through the return value instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace RaltaBex
{
    /// <summary>
    /// Detection GPU réelle du render.
    ///
    /// Détecte les iGPU AMD/Intel problematiques et désactive dgVoodoo DX dans ce cas,
    /// sauf si une carte dediee est presente.
    /// </summary>
    internal static class GpuDetector
    {
        private const string CONF_FILE = "dgVoodoo.conf";

        public enum DetectionResult
        {
            UseDgVoodoo,
            DisableDgVoodoo,
            Unknown
        }

        /// <summary>
        /// Detecte la carte graphique principale utilisee pour le render 3D.
        /// Retourne l'avis sur dgVoodoo.
        /// </summary>
        public static DetectionResult Detect()
        {
            try
            {
                var gpuNames = new List<string>();
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_VideoController"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = obj["Name"] as string;
                        if (!string.IsNullOrEmpty(name))
                            gpuNames.Add(name);
                    }
                }

                // No readable adapter name means no basis for a verdict; a failed query also ends
                // in Unknown through the catch below.
                if (gpuNames.Count == 0)
                    return DetectionResult.Unknown;

                // The discrete check runs first, so "AMD Radeon(TM) Graphics" together with
                // "NVIDIA GeForce RTX 3060" gives UseDgVoodoo, while "Intel(R) UHD Graphics 620"
                // alone gives DisableDgVoodoo.
                if (gpuNames.Any(IsDiscreteRenderer))
                    return DetectionResult.UseDgVoodoo;

                if (gpuNames.Any(IsProblematicIgpu))
                    return DetectionResult.DisableDgVoodoo;

                // A name that neither list recognises is treated as safe for dgVoodoo.
                return DetectionResult.UseDgVoodoo;
            }
            catch
            {
                return DetectionResult.Unknown;
            }
        }

        /// <summary>
        /// Matches case-insensitively by substring, so it finds the marker anywhere in the adapter
        /// name.
        /// </summary>
        private static bool IsDiscreteRenderer(string gpuName)
        {
            if (string.IsNullOrEmpty(gpuName))
                return false;
            string name = gpuName.ToUpperInvariant();
            if (name.Contains("NVIDIA")) return true;
            if (name.Contains("GEFORCE")) return true;
            if (name.Contains("QUADRO")) return true;
            if (name.Contains("RX ")) return true;
            if (name.Contains("RADEON PRO")) return true;
            if (name.Contains("FIREPRO")) return true;
            if (name.Contains("ARC")) return true;
            return false;
        }

        private static bool IsProblematicIgpu(string gpuName)
        {
            if (string.IsNullOrEmpty(gpuName))
                return false;
            string name = gpuName.ToUpperInvariant();
            // These early exits keep dedicated AMD cards from falling into the RADEON plus
            // GRAPHICS rule below.
            if (name.Contains("RX ")) return false;
            if (name.Contains("RADEON PRO")) return false;
            if (name.Contains("FIREPRO")) return false;
            if (name.Contains("RADEON") && name.Contains("GRAPHICS")) return true;
            if (name.Contains("VEGA"))
            {
                if (name.Contains("MOBILE") || name.Contains("GFX")) return true;
            }
            if (name.Contains("INTEL"))
            {
                if (name.Contains("HD GRAPHICS") || name.Contains("UHD GRAPHICS") || name.Contains("IRIS"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Modifie le dgVoodoo.conf du jeu pour activer ou desactiver DX emulation.
        /// </summary>
        public static bool ApplyConfState(string gameFolder, bool passThru)
        {
            try
            {
                string confPath = Path.Combine(gameFolder, CONF_FILE);
                if (!File.Exists(confPath))
                    return false;

                string newValue = passThru ? "true" : "false";
                string content = File.ReadAllText(confPath);

                // Group 1 keeps any leading whitespace, the key and the equals sign. Group 2 is
                // the value up to the end of the line or a semicolon, so an inline comment after
                // the value survives. For example, "DisableAndPassThru = false ; x" with passThru
                // true becomes "DisableAndPassThru = true; x".
                var regex = new Regex(
                    @"(?m)^([\s]*DisableAndPassThru[\s]*=[\s]*)([^\r\n;]*)",
                    RegexOptions.IgnoreCase);
                bool replaced = false;
                // The count argument of 1 limits the edit to the first matching line in the file.
                content = regex.Replace(content, m =>
                {
                    if (m.Value.TrimStart().StartsWith(";"))
                        return m.Value;
                    replaced = true;
                    return m.Groups[1].Value + newValue;
                }, 1);

                // When the key is missing, it goes right after a [DirectX] header if one exists.
                // Otherwise a new [DirectX] section holding the key is appended at the end of the
                // file.
                if (!replaced)
                {
                    var sectionRegex = new Regex(@"(?m)^\[DirectX\][\s]*$", RegexOptions.IgnoreCase);
                    var sectionMatch = sectionRegex.Match(content);
                    string toInsert = "\r\nDisableAndPassThru = " + newValue;
                    if (sectionMatch.Success)
                    {
                        content = content.Insert(
                            sectionMatch.Index + sectionMatch.Length, toInsert);
                    }
                    else
                    {
                        content = content + "\r\n\r\n[DirectX]" + toInsert + "\r\n";
                    }
                }

                // The whole file is rewritten, and true is returned only after the write succeeds.
                // A missing file or an I/O error returns false.
                File.WriteAllText(confPath, content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retourne le nom de la carte principale detectee (diagnostic).
        /// </summary>
        public static string GetPrimaryGpuName()
        {
            try
            {
                var gpuNames = new List<string>();
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_VideoController"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = obj["Name"] as string;
                        if (!string.IsNullOrEmpty(name))
                            gpuNames.Add(name);
                    }
                }
                // The first discrete name is preferred, then the first name of any kind. "Unknown"
                // is returned when the list is empty or the query throws.
                string discrete = gpuNames.FirstOrDefault(IsDiscreteRenderer);
                if (discrete != null) return discrete;
                return gpuNames.FirstOrDefault() ?? "Unknown";
            }
            catch { }
            return "Unknown";
        }
    }
}
