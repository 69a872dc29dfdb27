// Stand-in for System.Data.Entity.Design.PluralizationServices.PluralizationService of the
// .NET Framework's System.Data.Entity.Design.dll, which Mono does not ship. Only the members the
// project calls (CreateService, Pluralize); the English rules come from the EntityFramework 6.4.4
// package (EnglishPluralizationService).
using System.Data.Entity.Infrastructure.Pluralization;
using System.Globalization;

namespace System.Data.Entity.Design.PluralizationServices
{
    public abstract class PluralizationService
    {
        public abstract string Pluralize(string word);

        /// <summary>The project asks for en-US only, so English is the only language served.</summary>
        public static PluralizationService CreateService(CultureInfo culture)
        {
            return new EnglishService();
        }

        private sealed class EnglishService : PluralizationService
        {
            private readonly EnglishPluralizationService _service = new EnglishPluralizationService();

            public override string Pluralize(string word) => _service.Pluralize(word);
        }
    }
}
