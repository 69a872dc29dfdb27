/*
 * Defines nested tree shapes: a PatientTreeItem holds studies, each StudyTreeItem holds series,
 * and each SeriesTreeItem holds instances. The trash shapes add a string Id, and StudyTrashItem
 * and TrashStudy also add a creation time. TrashStudy and TrashSeries extend Study and Series,
 * whereas the *TrashItem classes wrap them.
 */
using CALVATIA.DICOM3.Net.Entities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class PatientTreeItem
    {
        public Patient Patient { get; set; }
        public StudyTreeItem[] Studies { get; set; }
    }

    public class StudyTreeItem
    {
        public Study Study { get; set; }

        public SeriesTreeItem[] Series { get; set; }
    }

    public class SeriesTreeItem
    {
        public Series Series { get; set; }
        public InstanceTreeItem[] Instances { get; set; }
    }

    public class InstanceTreeItem
    {
        /// <summary>
        /// Yet starts as true on every new item.
        /// </summary>
        public bool Yet { get; set; } = true;

        public string StudyInstanceUID { get; set; }

        public string SeriesInstanceUID { get; set; }

        public string SOPInstanceUID { get; set; }

        public string ReferencedSOPInstanceUID { get; set; }

        public string PatientID { get; set; }

        public string PatientName { get; set; }

        public int? InstanceNumber { get; set; }

        public int? NumberOfFrames { get; set; }
    }

    public class StudyTrashItem
    {
        public string Id { get; set; }

        public Study Study { get; set; }

        public System.DateTime? CreatedAt { get; set; }

        public SeriesTrashItem[] Series { get; set; }
    }

    public class TrashStudy : Study
    {
        public TrashStudy() : base()
        { }

        public TrashStudy(Instance instance) : base(instance)
        {}

        /// <summary>
        /// Fills this new object from study through PropertyCopier.CopyTo rather than a base
        /// constructor, so Study's parameterless constructor runs first.
        /// </summary>
        public TrashStudy(Study study)
        {
            PropertyCopier.CopyTo<TrashStudy>(study, this);
        }

        public string Id { get; set; }

        public System.DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Series is excluded from data-contract serialization here, whereas StudyTrashItem.Series
        /// is serialized.
        /// </summary>
        [IgnoreDataMember]
        public SeriesTrashItem[] Series { get; set; }
    }

    public class TrashSeries : Series
    {
        public TrashSeries() : base()
        { }


        public TrashSeries(Instance instance) : base(instance)
        {
        }

        public string Id { get; set; }
    }

    public class SeriesTrashItem
    {
        public string Id { get; set; }

        public Series Series { get; set; }

        public TrashInstance[] Instances { get; set; }
    }
}
