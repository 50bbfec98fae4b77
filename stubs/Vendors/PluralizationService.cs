// Stand-in for System.Data.Entity.Design.PluralizationServices (.NET Framework only): hands on to
// the package PluralizeService.Core.
using System;
using System.Globalization;
using PluralizeService.Core;

namespace System.Data.Entity.Design.PluralizationServices
{
    /// <summary>
    /// The Framework class also has Singularize, IsPlural, IsSingular and Culture; only Pluralize
    /// is here.
    /// </summary>
    public abstract class PluralizationService
    {
        public static PluralizationService CreateService(CultureInfo culture)
        {
            if (culture.TwoLetterISOLanguageName != "en")
                throw new NotImplementedException("Only English pluralization is supported.");
            return new EnglishPluralizationService();
        }

        public abstract string Pluralize(string word);

        private sealed class EnglishPluralizationService : PluralizationService
        {
            public override string Pluralize(string word)
            {
                return PluralizationProvider.Pluralize(word);
            }
        }
    }
}
