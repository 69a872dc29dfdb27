/*
 * Holds a translation table for user-facing text. A Language is a LanguageItem whose Items pair
 * original strings with translations, and the string indexer looks a phrase up in them.
 * DefaultLanguage sets its name fields but no Items, so its indexer returns every phrase
 * unchanged.
 */
using System.Linq;

namespace CALVATIA.DSP.Entities
{
    public class Language:LanguageItem
    {
        public string Version { get; set; }
        public string Writer { get; set; }

        public override string ToString()
        {
            return this.Id + " ver." + Version;
        }

        public Language() : base()
        {
        }
    }

    public class LanguageItem
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Original { get; set; }
        public string Translation { get; set; }

        public LanguageItem[] Items { get; set; }

        /// <summary>
        /// Returns the Translation of the first item whose Original matches exactly and
        /// case-sensitively. When there is no match, Items is null, or the key is null or empty,
        /// the key itself comes back, so "Save" with no entry stays "Save".
        /// </summary>
        public string this[string original]
        {
            get
            {
                if(Items != null && !string.IsNullOrEmpty(original))
                {
                    LanguageItem item = Items.FirstOrDefault(i => i.Original == original);
                    if (item != null)
                        return item.Translation;
                }

                return original;
            }
        }
    }

    public class DefaultLanguage : Language
    {
        public DefaultLanguage() : base()
        {
            this.Description = "Default";
            this.Id = "en";
            this.Version = "1.0.0";
            this.Writer = "Jane Doe (Example Corporation)";
        }
    }
}
