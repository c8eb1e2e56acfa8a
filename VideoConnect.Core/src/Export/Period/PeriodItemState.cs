namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Состояние клетки задания (день × камера). Новая клетка получает нулевое
    /// значение — <see cref="Pending"/>.
    /// </summary>
    public enum PeriodItemState
    {
        /// <summary>Ещё не выгружена: ждёт своей очереди или скачивается сейчас.</summary>
        Pending,

        /// <summary>Файл дня готов.</summary>
        Done,

        /// <summary>Записи за промежуток дня нет — настоящий результат, не ошибка.</summary>
        NoRecords,

        /// <summary>День камеры не удался; «повторить неудавшиеся» возвращает его в очередь.</summary>
        Failed,
    }
}
