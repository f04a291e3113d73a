/*
 * Stores one player's current class, tutorial flag and per-class skill level and experience, and
 * converts it to and from single-line XML. Serialize writes root attributes, then Class elements
 * holding Skill elements; Parse reads that shape back, checks the root name and version, the
 * player id against the caller's and class ranges, and fills a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RenveNor.Core
{
    public readonly struct SkillProgress
    {
        public SkillProgress(float level, float experience) { Level = level; Experience = experience; }
        public float Level { get; }
        public float Experience { get; }
    }

    public sealed class ClassProgress
    {
        public long PlayerId { get; set; }
        public int CurrentClass { get; set; }
        public bool TutorialSeen { get; set; }
        public Dictionary<int, Dictionary<int, SkillProgress>> Classes { get; } = new Dictionary<int, Dictionary<int, SkillProgress>>();

        public string Serialize()
        {
            var root = new XElement("RenveNor", new XAttribute("version", 1), new XAttribute("player", PlayerId),
                new XAttribute("class", CurrentClass), new XAttribute("tutorial", TutorialSeen));
            // Classes and skills are ordered by id so the same data always yields the same text
            // whatever the dictionary order.
            foreach (var classEntry in Classes.OrderBy(pair => pair.Key))
                root.Add(new XElement("Class", new XAttribute("id", classEntry.Key), classEntry.Value.OrderBy(pair => pair.Key).Select(skill =>
                    new XElement("Skill", new XAttribute("id", skill.Key), new XAttribute("level", skill.Value.Level), new XAttribute("xp", skill.Value.Experience)))));
            var text = root.ToString(SaveOptions.DisableFormatting);
            return text;
        }

        public static ClassProgress Parse(string text, long expectedPlayerId)
        {
            using var input = new StringReader(text);
            // DTDs and external resolution are disabled and input is capped at 4,000,000
            // characters; exceeding the cap makes the reader throw.
            using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_000_000 });
            var root = XElement.Load(reader);
            if (root.Name != "RenveNor" || (int?)root.Attribute("version") != 1) throw new FormatException("Unsupported class save format.");
            var result = new ClassProgress
            {
                PlayerId = (long)root.Attribute("player"),
                CurrentClass = (int)root.Attribute("class"),
                TutorialSeen = (bool?)root.Attribute("tutorial") ?? false
            };
            if (result.PlayerId != expectedPlayerId || result.CurrentClass < 0 || result.CurrentClass > 8) throw new FormatException("Class save belongs to another character or has an invalid class.");
            foreach (var classEntry in root.Elements("Class"))
            {
                var classId = (int)classEntry.Attribute("id");
                if (classId < 0 || classId > 8) throw new FormatException("Invalid saved class.");
                var skills = new Dictionary<int, SkillProgress>();
                foreach (var skillEntry in classEntry.Elements("Skill"))
                {
                    var level = float.Parse((string)skillEntry.Attribute("level"), CultureInfo.InvariantCulture);
                    var experience = float.Parse((string)skillEntry.Attribute("xp"), CultureInfo.InvariantCulture);
                    // Both values must be finite and non-negative, and level at most 100; a level
                    // of 100.5 fails.
                    if (!ValidNumber(level) || !ValidNumber(experience) || level > 100f) throw new FormatException("Invalid saved skill progress.");
                    // Add throws on a repeated skill id within one class, and on a repeated class
                    // id below.
                    skills.Add((int)skillEntry.Attribute("id"), new SkillProgress(level, experience));
                }
                result.Classes.Add(classId, skills);
            }
            return result;
        }
        /// <summary>
        /// Zero passes; NaN, either infinity and negatives fail.
        /// </summary>
        private static bool ValidNumber(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
