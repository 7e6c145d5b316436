using Nop.Core.Domain.Localization;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesCommissions.Services;

/// <summary>
/// Resolves the language operator notices are rendered in
/// </summary>
internal static class OperatorLanguageResolver
{
    /// <summary>
    /// Resolves the language a notice for a store is rendered in: the store's default language when the store
    /// offers it, otherwise the only or the first available language.
    /// </summary>
    /// <param name="languageService">Language service</param>
    /// <param name="storeService">Store service</param>
    /// <param name="storeId">The store whose notice is being rendered</param>
    /// <returns>The language to render in; null only when the store has no languages</returns>
    public static async Task<Language> ResolveAsync(ILanguageService languageService, IStoreService storeService,
        int storeId)
    {
        // Only languages available to this store are candidates; the false argument asks for
        // published ones only.
        var languages = await languageService.GetAllLanguagesAsync(false, storeId);

        var store = storeId > 0 ? await storeService.GetStoreByIdAsync(storeId) : null;
        // The default language is used only if it is also among the store's languages; otherwise
        // the fallback applies.
        if (store?.DefaultLanguageId > 0)
        {
            var defaultLanguage = languages.FirstOrDefault(l => l.Id == store.DefaultLanguageId);
            if (defaultLanguage != null)
                return defaultLanguage;
        }

        // Otherwise the first entry is returned; the result is null only when the list is empty.
        return languages.FirstOrDefault();
    }
}
