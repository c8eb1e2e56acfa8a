/*
 * Turns tile statuses into their Russian labels and formats a count with the matching Russian noun
 * form.
 */
using System;

namespace VideoConnect.Core.Viewing
{
    /// <summary>
    /// Надписи состояний окна на русском. Пустая надпись у сработавшего
    /// потока означает, что окно очищается.
    /// </summary>
    public static class TileStatusText
    {
        public static string For(TileStatus s)
        {
            switch (s)
            {
                case TileStatus.Connecting: return "Подключение…";
                case TileStatus.Playing: return string.Empty;
                case TileStatus.Reconnecting: return "Переподключение…";
                case TileStatus.NoConnection: return "Нет связи";
                case TileStatus.WrongCredentials: return "Неверный логин/пароль";
                case TileStatus.UserLocked: return "Пользователь заблокирован";
                case TileStatus.CameraNotResponding: return "Камера не отвечает";
                case TileStatus.LimitReached: return "Превышен лимит подключений устройства";
                case TileStatus.Seeking: return "Переход…";
                case TileStatus.NoRecord: return "Нет записи";
                case TileStatus.RecordEnded: return "Запись закончилась";
                // Any status value without a label throws instead of showing an empty text.
                default:
                    throw new ArgumentOutOfRangeException(nameof(s), s, null);
            }
        }
    }

    /// <summary>
    /// Число со словом в нужной форме по-русски: одна камера, две камеры,
    /// пять камер; числа, оканчивающиеся на 11-14, берут форму «много».
    /// </summary>
    public static class RussianPlural
    {
        public static string Cameras(int n) { return Decline(n, "камера", "камеры", "камер"); }

        public static string Days(int n) { return Decline(n, "день", "дня", "дней"); }

        public static string Files(int n) { return Decline(n, "файл", "файла", "файлов"); }

        public static string Tasks(int n) { return Decline(n, "задание", "задания", "заданий"); }

        private static string Decline(int n, string one, string few, string many)
        {
            // Checking the last two digits before the last one makes 11 through 14 take the many
            // form. For example, 21 gives units 1 and the one form, 112 gives tens 12 and the many
            // form, 3 gives the few form, and 0 gives the many form.
            int tens = n % 100;
            int units = n % 10;
            string word;
            if (tens >= 11 && tens <= 14)
            {
                word = many;
            }
            else if (units == 1)
            {
                word = one;
            }
            else if (units >= 2 && units <= 4)
            {
                word = few;
            }
            else
            {
                word = many;
            }
            return n + " " + word;
        }
    }
}
