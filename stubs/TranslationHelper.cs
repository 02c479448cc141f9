// Plain stand-in for its maker's TranslationManager.TranslationHelper.
namespace TranslationManager;

public static class TranslationHelper
{
    public static void Initialize(string path, string assemblyName, string baseName) { }

    public static void ApplyLocalization() { }
}
