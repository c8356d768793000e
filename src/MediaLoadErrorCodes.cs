using System.IO;

namespace GarviRia.Operator.UI;

/// <summary>
/// Numbered media load errors shown on the players and link cards: 1 the local file is missing,
/// 4 the media engine failed to open the file, 5 the link preview failed, 6 the open timed out,
/// 9 anything else.
/// </summary>
public static class MediaLoadErrorCodes
{
    public static int FromException(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => 1,
        TimeoutException => 6,
        // HttpClient reports its own timeout as a cancellation wrapping a TimeoutException.
        OperationCanceledException { InnerException: TimeoutException } => 6,
        _ => 9
    };

    public static string FormatUi(int code) => code switch
    {
        1 => "Файл не найден (код 1)",
        4 => "Не удалось воспроизвести файл (код 4)",
        5 => "Не удалось загрузить превью ссылки (код 5)",
        6 => "Файл не открылся вовремя (код 6)",
        _ => $"Не удалось загрузить медиа (код {code})"
    };
}
