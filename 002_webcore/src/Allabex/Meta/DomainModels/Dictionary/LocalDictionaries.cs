namespace Allabex.Meta.DomainModels.Dictionary
{
    /// <summary>Локальный справочник корреспондентских счетов ОФК.</summary>
    public class LocalDictionaryAccountCorrOfk
    {
    }

    /// <summary>Локальный справочник банков.</summary>
    public class LocalDictionaryBank
    {
    }

    /// <summary>Локальный справочник примечаний.</summary>
    public class LocalDictionaryNote
    {
    }

    /// <summary>Локальный справочник КБК доходов.</summary>
    public class LocalDictionaryKbkInc
    {
    }
}
