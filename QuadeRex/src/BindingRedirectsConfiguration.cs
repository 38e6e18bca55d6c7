/*
 * Reads an XML application config file to set AppContext switches and to build a process-wide
 * table of binding redirects, which AssemblyResolve later uses to map a requested assembly to a
 * target version. Load must run before AssemblyResolve, because the static dictionary starts empty
 * and AssemblyResolve returns null for any simple name not in it. Load fills the dictionary first
 * from the config's dependentAssembly entries and then from the assemblies passed in, so a config
 * entry wins over a passed assembly with the same simple name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public class BindingRedirectsConfiguration
    {
        /// <summary>
        /// XML namespace of the assemblyBinding element and its children; runtime,
        /// AppContextSwitchOverrides and all attributes are looked up without a namespace.
        /// </summary>
        private const string ns = "urn:schemas-microsoft-com:asm.v1";

        private static readonly TraceSource __source = TraceSources.New("Config");

        private static readonly XName RuntimeElementName = XName.Get("runtime");
        private static readonly XName AssemblyBindingElementName = XName.Get("assemblyBinding", ns);
        private static readonly XName DependentAssemblyElementName = XName.Get("dependentAssembly", ns);
        private static readonly XName AssemblyIdentityElementName = XName.Get("assemblyIdentity", ns);
        private static readonly XName BindingRedirectElementName = XName.Get("bindingRedirect", ns);

        private static readonly XName NameAttributeName = XName.Get("name");
        private static readonly XName NewVersionAttributeName = XName.Get("newVersion");
        private static readonly XName CultureAttributeName = XName.Get("culture");
        private static readonly XName PublicKeyTokenAttributeName = XName.Get("publicKeyToken");

        /// <summary>
        /// Shared by Load and AssemblyResolve and keyed by simple assembly name, so it holds one
        /// target per simple name, and a second Add for the same key throws.
        /// </summary>
        private static readonly Dictionary<string, AssemblyName> BindingRedirectAssemblies = new Dictionary<string, AssemblyName>();

        public static void Load(string configPath, params Assembly[] assemblies)
        {
            __source.TraceInformation("Loading from " + configPath);

            // Any exception from reading, parsing or registering is caught below and only traced,
            // so a failure part way through keeps the switches and redirects applied before it.
            try
            {
                var x = XElement.Load(configPath);

                var runtimeElement = x?.Element(BindingRedirectsConfiguration.RuntimeElementName);

                if (runtimeElement != null)
                {
                    var appContextSwitches = runtimeElement.Element("AppContextSwitchOverrides");

                    if (appContextSwitches != null)
                    {
                        var value = (string)appContextSwitches.Attribute("value");
                        // A missing value attribute gives a single empty item, which the
                        // trailing-item check below drops, so no switch is set.
                        var switches = (value ?? string.Empty).Split(';');

                        var endingItemCount = switches.Length;
                        var lastItem = switches[switches.Length - 1];

                        // Drops only a final empty item left by a trailing separator:
                        // "A=true;B=false;" splits into three items and only the first two are
                        // parsed. An empty item anywhere else fails the pattern and reaches the
                        // throw branch.
                        if (string.IsNullOrEmpty(lastItem))
                        {
                            --endingItemCount;
                        }

                        for (int i = 0; i < endingItemCount; i++)
                        {
                            var appContextSwitch = switches[i];
                            // Both groups need at least one character; the key is trimmed
                            // afterwards, while the value text goes to bool.TryParse as captured.
                            var parseResult = System.Text.RegularExpressions.Regex.Match(appContextSwitch, @"\s*(?<key>.+)\s*=\s*(?<value>.+)\s*");

                            if (parseResult.Success)
                            {
                                var key = parseResult.Groups["key"].Value.Trim();
                                var valueAsText = parseResult.Groups["value"].Value;

                                if (bool.TryParse(valueAsText, out var valueAsBool))
                                {
                                    AppContext.SetSwitch(key, valueAsBool);

                                    // Reading the switch back confirms the value now in effect,
                                    // traced at Verbose when it matches and at Warning otherwise.
                                    if (AppContext.TryGetSwitch(key, out var actualValue))
                                    {
                                        if (actualValue == valueAsBool)
                                        {
                                            __source.TraceEvent(TraceEventType.Verbose, 0, $"Set: {key} -> {valueAsBool}");
                                        }
                                        else
                                        {
                                            __source.TraceEvent(TraceEventType.Warning, 0, $"Failed to set {key} to {valueAsBool}. Actual value: {actualValue}");
                                        }
                                    }
                                    else
                                    {
                                        __source.TraceEvent(TraceEventType.Warning, 0, "Unknown switch name - " + key);
                                    }
                                }
                                else
                                {
                                    __source.TraceEvent(TraceEventType.Error, 0, "Invalid switch value for " + key + " : " + valueAsText);
                                }
                            }
                            else
                            {
                                ExceptionHelpers.ThrowFormat("Unable to parse " + appContextSwitch);
                            }
                        }
                    }

                    foreach (var assemblyBinding in runtimeElement.Elements(BindingRedirectsConfiguration.AssemblyBindingElementName))
                    {
                        foreach (var dependentAssembly in assemblyBinding.Elements(BindingRedirectsConfiguration.DependentAssemblyElementName))
                        {
                            var assemblyIdentity = dependentAssembly?.Element(BindingRedirectsConfiguration.AssemblyIdentityElementName);
                            var bindingRedirect = dependentAssembly?.Element(BindingRedirectsConfiguration.BindingRedirectElementName);

                            var simpleName = assemblyIdentity?.Attribute(BindingRedirectsConfiguration.NameAttributeName)?.Value;
                            var assemblyName = $"{simpleName}, Version={bindingRedirect?.Attribute(BindingRedirectsConfiguration.NewVersionAttributeName)?.Value}, Culture={assemblyIdentity?.Attribute(BindingRedirectsConfiguration.CultureAttributeName)?.Value}, PublicKeyToken={assemblyIdentity?.Attribute(BindingRedirectsConfiguration.PublicKeyTokenAttributeName)?.Value}";

                            BindingRedirectsConfiguration.BindingRedirectAssemblies.Add(simpleName, new AssemblyName(assemblyName));
                        }
                    }
                }

                // When assemblies is null the comparison against a null length is false and the
                // loop is skipped.
                for (var i = 0; i < assemblies?.Length; i++)
                {
                    var assembly = assemblies[i];
                    var name = assembly.GetName();

                    if (!BindingRedirectsConfiguration.BindingRedirectAssemblies.ContainsKey(name.Name))
                    {
                        BindingRedirectsConfiguration.BindingRedirectAssemblies.Add(name.Name, name);
                    }
                }
            }
            catch (Exception ex)
            {
                __source.TraceEvent(TraceEventType.Error, 0, ex.Message);
            }
        }

        /// <summary>
        /// Matches on simple name only, ignoring the requested version, culture and token, and
        /// returns null when that name was never registered.
        /// </summary>
        public static Assembly AssemblyResolve(string name)
        {
            var thisAssemblyName = new AssemblyName(name);

            if (BindingRedirectsConfiguration.BindingRedirectAssemblies.TryGetValue(thisAssemblyName.Name, out var bindToAssembly))
            {
                // Prefers an assembly already loaded in the current AppDomain whose full name
                // matches the target exactly, and loads the target by full name only when none
                // does.
                var candidatesAssembly = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .Where(x => x.FullName == bindToAssembly.FullName)
                    .FirstOrDefault();

                return candidatesAssembly ?? Assembly.Load(bindToAssembly.FullName);
            }

            return null;
        }
    }
}
