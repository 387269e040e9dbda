/*
 * Lists the translation service choices and the translator contract; CanHandle reports an index
 * through its out parameter, and Translate accepts either culture names or an integer
 * language-pair index.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarreLix.Resources.Shared
{
    public enum TranslationServices { Unknown = -1, BabelFish = 1, Google = 2, MSLive = 3, Dictionary = 4 }

    public interface ITextTranslator
    {
        bool CanHandle(string SrcCulture, string DestCulture, out int index);
        ITextTranslator GetHandler(TranslationServices type);
        TranslatorInfo[] GetOptions();
        string Translate(string Source, string From, string To);
        string Translate(string Source, int iLangPair);
    }
}
