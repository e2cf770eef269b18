#pragma warning disable 1591

namespace FBUtils {
    /// <summary>
    /// Обработчик события FBMediaLibraryItemUpdated
    /// </summary>
    public delegate void FBMediaLibraryItemUpdatedHandler(object sender, FBMediaLibraryItemUpdatedArgs e);
    /// <summary>
    /// Типы медиа файлов
    /// </summary>
    public enum FBMediaFileType {
        /// <summary>
        /// Не известный
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Записи
        /// </summary>
        Recording,
        /// <summary>
        /// Видео
        /// </summary>
        Video,
        /// <summary>
        /// Аудио
        /// </summary>
        Audio,
        /// <summary>
        /// Картинка
        /// </summary>
        Image,
        /// <summary>
        /// Шаблоны заголовков
        /// </summary>
        TitleTemplate,
        /// <summary>
        /// The "add media" tile of the editor's library list, not a file
        /// </summary>
        AddMedia,
    }
    /// <summary>
    /// Список платных функций
    /// </summary>
    public enum FBProFeatures {
        /// <summary>
        /// Курсор
        /// </summary>
        CursorEffects,
        /// <summary>
        /// Фон за в вебкамера
        /// </summary>
        WebcamBackground,
        /// <summary> 
        /// Обрезка
        /// </summary>
        Trimming,
        /// <summary>
        /// Выбор региона
        /// </summary>
        RegionMode,
        /// <summary>
        /// Привязка окна
        /// </summary>
        WindowMode,
    }
    /// <summary>
    /// Типы источников записи
    /// </summary>
    public enum FBRecordSource {
        /// <summary>
        /// С экрана
        /// </summary>
        Screen,
        /// <summary>
        /// С веб-камеры
        /// </summary>
        Webcam,
        /// <summary>
        /// Микрофон
        /// </summary>
        Microphone,
        /// <summary>
        /// Звук с пк
        /// </summary>
        PCAudio,
        /// <summary>
        /// The last three sources have no values of their own, so they number on from PCAudio as 4,
        /// 5 and 6. Adding a source above them shifts those numbers and any that were stored or
        /// compared as integers.
        /// </summary>
        ProjectAudio,
        ProjectVideo,
        ProjectVisual,
    }
    /// <summary>
    /// Состояние записи
    /// </summary>
    public enum FBRecordStatus {
        /// <summary>
        /// Готовы к записи
        /// </summary>
        Ready,
        /// <summary>
        /// В процессе записи
        /// </summary>
        InProgress,
        /// <summary>
        /// Требуется восстановление записи
        /// </summary>
        Recovering,
        /// <summary>
        /// Обработка записей
        /// </summary>
        Merging,
        /// <summary>
        /// Записано сегментов записи, готовы к просмотру
        /// </summary>
        ReadySequence,
        /// <summary>
        /// Temporary record of a new project not saved yet
        /// </summary>
        Temp,
        /// <summary>
        /// Restoring a recording is under way
        /// </summary>
        MP4Restoring,
    }
    /// <summary>
    /// Тип области записи
    /// </summary>
    public enum FBRecordingAreaMode {
        /// <summary>
        /// Весь экран
        /// </summary>
        Fullscreen,
        /// <summary>
        /// Пользовательский размер
        /// </summary>
        CustomSize,
        /// <summary>
        /// Окно
        /// </summary>
        Window,
        /// <summary>
        /// This member takes the value 3 after Window. Keep it in place even if nothing picks it,
        /// so that any value after it keeps its number.
        /// </summary>
        Unused,
    }
    /// <summary>
    /// Действие после конца расписания
    /// </summary>
    public enum FBScheduledTaskEnd {
        /// <summary>
        /// Ничего
        /// </summary>
        Nothing,
        /// <summary>
        /// Выйти из приложения
        /// </summary>
        Exit,
        /// <summary>
        /// Переход компьютера в спящий режим
        /// </summary>
        SleepPC,
        /// <summary>
        /// Выключение компьютера
        /// </summary>
        ShutdownPC,
    }
    /// <summary>
    /// Возможные ошибки работы по расписанию
    /// </summary>
    public enum FBScheduledTaskError {
        /// <summary>
        /// Нет ошибок задача гонится
        /// </summary>
        None,
        /// <summary>
        /// None is 0, the default for an unset field, so it is the only member that means no error.
        /// The members from here on are 1 to 4, and the commented wait case after them is 5.
        /// </summary>
        RecordingAreaIncorrect,
        InRecordState,
        UiInUse,
        SessionLocked,
        /// <summary>
        /// Перед тем как приступить к записи нужно подождать
        /// </summary>
        TimePassedOnAppStart,
        /// <summary>
        /// These follow the wait case as 6 and 7. New errors belong at the end of the list so that
        /// saved or logged numbers keep their meaning.
        /// </summary>
        FailedStartRecording,
        /// <summary>
        /// This is the highest value in the enum. Code that checks a range of errors by number must
        /// change if members are added after it.
        /// </summary>
        TaskDisabled,
    }
    /// <summary>
    /// Days a scheduled task repeats on; None means the task runs once
    /// </summary>
    [System.Flags]
    public enum FBScheduledTaskRepeat {
        None = 0,
        MON = 1,
        TUE = 2,
        WED = 4,
        THU = 8,
        FRI = 16,
        SAT = 32,
        SUN = 64,
    }
    /// <summary>
    /// Состояние задачи
    /// </summary>
    public enum FBScheduledTaskStatus {
        /// <summary>
        /// В ожидании
        /// </summary>
        Active,
        /// <summary>
        /// Выполнено
        /// </summary>
        Completed,
        /// <summary>
        /// Провалена
        /// </summary>
        Failed,
    }
    /// <summary>
    /// Обработчик события FBSettingsUpdated
    /// </summary>
    public delegate void FBSettingsUpdatedHandler(object sender, FBSettingsUpdatedArgs e);
    /// <summary>
    /// Форма вебкамеры на холсте
    /// </summary>
    public enum FBVideoCaptureShape {
        /// <summary>
        /// Прямоугольник
        /// </summary>
        RoundCorners,
        /// <summary>
        /// Круг
        /// </summary>
        Cirlce,
        /// <summary>
        /// Овал
        /// </summary>
        Oval,
    }
}
#pragma warning restore 1591
