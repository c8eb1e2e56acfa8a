namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Сохраняемое состояние задания за период. Новое задание получает нулевое
    /// значение — <see cref="Active"/>.
    /// </summary>
    public enum PeriodTaskState
    {
        /// <summary>Задание ждёт места, идёт или ждёт повтора.</summary>
        Active,

        /// <summary>Пауза: исполнитель задание не запускает до «продолжить».</summary>
        Paused,

        /// <summary>Остановлено с причиной; запускается снова только «повторить».</summary>
        Stopped,

        /// <summary>Все клетки обработаны.</summary>
        Done,
    }
}
