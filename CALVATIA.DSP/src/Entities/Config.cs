/*
 * Holds one named configuration value together with the time it was last edited, keyed by its Name
 * string.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using ComponentAnnotation = System.ComponentModel.DataAnnotations;
using DataAnnotation = System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class Config : IUniqueEntity<string>
    {
        /// <summary>
        /// Kept out of serialization and out of column mapping, so the key column name exists only
        /// in code.
        /// </summary>
        [IgnoreDataMember, DataAnnotation.NotMapped]
        public string KeyFeildName { get { return "Name"; } }

        public string GetKey()
        {
            return Name;
        }

        /// <summary>
        /// Keys are already strings, so the value is returned unchanged.
        /// </summary>
        public string ToKey(string value)
        {
            return value;
        }

        public Config()
        { }
        public Config(string name)
        {
            this.Name = name;
        }
        
        [Addable]
        public string Name { get; set; }
        [Addable, Editable]
        public string Value { get; set; }
        [Addable, Editable]
        public DateTime Edited { get; set; }
    }
}
