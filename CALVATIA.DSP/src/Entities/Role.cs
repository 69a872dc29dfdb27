/*
 * Role entity keyed by the integer No, which is marked Identity and is set only through the
 * constructor. String keys are converted with int.Parse, which throws on non-numeric text. The
 * entity holds both a Target string and a Targets object.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Role : IUniqueEntity<int>
    {
        public Role() { }

        public Role(int no)
        {
            this.No = no;
        }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get { return nameof(this.No); }
        }

        public int GetKey()
        {
            return this.No;
        }

        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Searchable, Identity]
        public int No { get; }

        [Addable, Editable, Searchable]
        public string Name { get; set; }

        [Addable, Editable]
        public string Permissions { get; set; }

        /// <summary>
        /// Target is Addable and Editable but skipped by data-contract serialization, while Targets
        /// below is serialized but NotMapped.
        /// </summary>
        [Addable, Editable, IgnoreDataMember]
        public string Target { get; set; }

        [NotMapped]
        public Targets Targets { get; set; }

        [Addable, Editable]
        public int Institution { get; set; }

        [Addable, Editable]
        public string Teleradiology { get; set; }
    }
}
