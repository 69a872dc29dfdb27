/*
 * Holds a product's name, version, release-date text and time of last update, with no behaviour of
 * its own.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class Product
    {
        public Product()
        {
        }

        public string Name { get; set; }

        public string Version { get; set; }

        public string ReleaseDate { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
