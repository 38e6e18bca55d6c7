/*
 * Converts Sounds members to display names and back; the reverse table is built once from every
 * enum member, and a null, empty or unknown name yields Sounds.None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuadeRex.Reflection;

namespace Ellevo.Data
{
  public static class AlertsSoundMap
  {
    private static readonly Dictionary<string, Sounds> _namesToSounds = Enum.GetValues(typeof(Sounds)).OfType<Sounds>().ToDictionary(sound => sound.ToDisplayName(null));

    public static string GetNameOrDefault(Sounds sound) => sound.ToDisplayName(null);

    public static Sounds GetSoundOrDefault(string name) => (!string.IsNullOrEmpty(name) && _namesToSounds.TryGetValue(name, out var sound)) ? sound : Sounds.None;
  }
}
