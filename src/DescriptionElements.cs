namespace FB2Toolbox
{
    /// <summary>
    /// Book description fields used when naming and editing files. Members take implicit values
    /// from 0 in declaration order (Genre is 0, Lang is 17). Inserting, removing or reordering a
    /// member changes the number of every member after it, so new members belong at the end if any
    /// code relies on those numbers.
    /// </summary>
    public enum DescriptionElements
    {
        /// <summary>
        /// Жанр
        /// </summary>
        Genre,

        /// <summary>
        /// Название
        /// </summary>
        Title,

        /// <summary>
        /// Серия
        /// </summary>
        SequenceName,

        /// <summary>
        /// Номер в серии
        /// </summary>
        SequenceNr,

        /// <summary>
        /// Версия документа
        /// </summary>
        Version,

        /// <summary>
        /// Имя автора.
        /// </summary>
        AuthorFirstName,

        /// <summary>
        /// Отчетство автора.
        /// </summary>
        AuthorMiddleName,

        /// <summary>
        /// Фамилия автора.
        /// </summary>
        AuthorLastName,

        /// <summary>
        /// Инициалы имени автора.
        /// </summary>
        AuthorFirstNameI,

        /// <summary>
        /// Инициал отчества автора.
        /// </summary>
        AuthorMiddleNameI,

        /// <summary>
        /// Инициалы фамилии автора.
        /// </summary>
        AuthorLastNameI,

        /// <summary>
        /// Имя переводчика.
        /// </summary>
        TranslatorFirstName,

        /// <summary>
        /// Отчетство переводчика.
        /// </summary>
        TranslatorMiddleName,

        /// <summary>
        /// Фамилия переводчика.
        /// </summary>
        TranslatorLastName,

        /// <summary>
        /// Инициалы имени переводчика.
        /// </summary>
        TranslatorFirstNameI,

        /// <summary>
        /// Инициал отчества переводчика.
        /// </summary>
        TranslatorMiddleNameI,

        /// <summary>
        /// Инициалы фамилии переводчика.
        /// </summary>
        TranslatorLastNameI,

        /// <summary>
        /// Язык
        /// </summary>
        Lang
    }
}
