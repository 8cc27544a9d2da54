/*
 * JSON shapes for a TVDB person reply. PersonResponse adds a data payload to the shared base
 * response, and PersonData holds the person's fields. Sections typed as object are kept in
 * whatever form the serializer produces.
 */
using System.Collections.Generic;

namespace Tvdb
{
    public class PersonData
    {
        public int id { get; set; }
        public string name { get; set; }
        public string image { get; set; }
        public object nameTranslations { get; set; }
        public object overviewTranslations { get; set; }
        public List<object> aliases { get; set; }
        public string birth { get; set; }
        public string death { get; set; }
        public int score { get; set; }
        public string birthPlace { get; set; }
        public object remoteIds { get; set; }
        public int gender { get; set; }
        /// <summary>
        /// Roles linked to this person, using the same Character type that GetPersonInfos turns
        /// into people.
        /// </summary>
        public List<Character> characters { get; set; }
        public object biographies { get; set; }
        public object races { get; set; }
        public object awards { get; set; }
        public object tagOptions { get; set; }
        public Translations translations { get; set; }
    }

    public class PersonResponse : BaseTvdbResponse
    {
        public PersonData data { get; set; }
    }
}
