/*
 * Builds fixed chat screens that show media generation at the stages Choice, File and Progress,
 * with any other stage showing the finished result. Chat assembles a ShellViewModel from the
 * stage's message list and pending question. All commands and answer callbacks are empty lambdas,
 * so the screens can be shown but do nothing when used. One picture is drawn with Avalonia on
 * first use, encoded as PNG and reused wherever a scenario needs an image.
 */
using Zenvivia.Core.Chat;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Shell;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Zenvivia.UI.Demo;

/// <summary>Сценарии показа генерации медиа.</summary>
public static class DemoMedia
{
    /// <summary>Один и тот же кадр для результата и выбора кадра.</summary>
    public static MediaContent Picture => Sample.Value;

    /// <summary>
    /// Lazy defers drawing to first use and shares one MediaContent across all scenarios; its
    /// loader returns the same bytes already set as Preloaded.
    /// </summary>
    private static readonly Lazy<MediaContent> Sample = new(() =>
    {
        var data = DrawPicture();
        return new MediaContent("demo-picture", _ => Task.FromResult(data))
        {
            ContentType = "image/png",
            Preloaded = data,
        };
    });

    /// <summary>
    /// The composer shows as running for every stage but Result, matching the waiting or streaming
    /// messages of those stages.
    /// </summary>
    public static ShellViewModel Chat(DemoMediaStage stage) => new()
    {
        Messages = Messages(stage),
        Question = Question(stage),
        Composer = new ComposerState
        {
            Models = [new ModelChoice("auto", "Авто")],
            ModelId = "auto",
            IsAttachAvailable = true,
            IsRunning = stage != DemoMediaStage.Result,
        },
    };

    /// <summary>
    /// Only Choice and File have a pending question; other stages return null.
    /// </summary>
    private static PendingQuestion? Question(DemoMediaStage stage) => stage switch
    {
        DemoMediaStage.Choice => new PendingQuestion("p1", "Выберите модель для генерации.",
                                                     QuestionKind.ImageModel, () => { })
        {
            Choices =
            [
                Model("google/nano-banana-pro", "Nano Banana Pro (Google/Gemini)"),
                Model("openai/gpt-image-1.5", "GPT Image 1.5 (OpenAI)"),
                Model("bytedance/seedream-4.5", "Seedream 4.5 (ByteDance)"),
            ],
        },
        DemoMediaStage.File => new PendingQuestion("p2", "Какое изображение — первый кадр?", QuestionKind.File, () => { })
        {
            Choices =
            [
                new QuestionChoice("f1", "Маяк на закате", _ => { }) { Preview = Picture },
                new QuestionChoice("f2", "Изображение 2", _ => { }) { Preview = Picture },
            ],
            Skip = new QuestionChoice("skip", "Пропустить", _ => { }),
        },
        _ => null,
    };

    /// <summary>
    /// The choice id doubles as the ModelId it selects.
    /// </summary>
    private static QuestionChoice Model(string id, string title) => new(id, title, _ => { }) { ModelId = id };

    private static IReadOnlyList<ConversationMessage> Messages(DemoMediaStage stage)
    {
        var request = new ConversationMessage("u1", ChatRole.User, "Нарисуй маяк на закате, в спокойных тонах");
        var question = new ConversationMessage("a1", ChatRole.Assistant, "Выберите модель для генерации.");
        var answer = new ConversationMessage("u2", ChatRole.User, "Nano Banana Pro (Google/Gemini)");
        // Choice and Progress reuse the shared request and question messages, while File has its
        // own pair under the same ids u1 and a1.
        return stage switch
        {
            DemoMediaStage.Choice => [request, question],
            DemoMediaStage.File =>
            [
                new ConversationMessage("u1", ChatRole.User, "Сделай из этих картинок короткое видео"),
                new ConversationMessage("a1", ChatRole.Assistant, "Какое изображение — первый кадр?"),
            ],
            DemoMediaStage.Progress =>
            [
                request,
                question,
                answer,
                new ConversationMessage("a2", ChatRole.Assistant, "")
                {
                    IsStreaming = true,
                    Media = [new MediaItem("m0", MediaItemKind.Image, MediaState.Generating)],
                },
            ],
            _ =>
            [
                request,
                question,
                answer,
                new ConversationMessage("a2", ChatRole.Assistant, "Готово. Если нужно, изменю ракурс или цвета.")
                {
                    Media = [new MediaItem("m1", MediaItemKind.Image, MediaState.Ready)
                    {
                        // The ready item reuses the shared picture, the same one shown as previews
                        // in the File stage.
                        Content = Picture,
                        Retry = new MediaCommand("again", () => { }),
                    }],
                },
                new ConversationMessage("u3", ChatRole.User, "Теперь то же, но с грозой"),
                new ConversationMessage("a3", ChatRole.Assistant, "")
                {
                    Media = [new MediaItem("m2", MediaItemKind.Image,
                                           MediaState.Failed("Сервис генерации перегружен. Попробуйте через несколько минут или выберите другую модель."))
                    {
                        // The failed item carries only the retry command and no content.
                        Retry = new MediaCommand("retry", () => { }),
                    }],
                },
            ],
        };
    }

    /// <summary>Картинка рисуется через Avalonia и сохраняется в PNG.</summary>
    private static byte[] DrawPicture()
    {
        // OR-ing with 0xFF000000 sets full alpha, so callers pass only the RGB part.
        static Avalonia.Media.IBrush Paint(uint hex) =>
            new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFF000000u | hex));

        // 640 by 640 pixels; every shape below uses these pixel coordinates.
        using var bitmap = new RenderTargetBitmap(new Avalonia.PixelSize(640, 640));
        // Drawing must end, by disposing the context, before the bitmap is saved below.
        using (var draw = bitmap.CreateDrawingContext())
        {
            // Shapes are painted back to front, so each later fill covers the earlier ones where
            // they overlap.
            draw.FillRectangle(Paint(0xF2D9C4), new Avalonia.Rect(0, 0, 640, 640));
            draw.DrawEllipse(Paint(0xE9A27B), null, new Avalonia.Point(455, 315), 75, 75);
            draw.FillRectangle(Paint(0x5E7A93), new Avalonia.Rect(0, 370, 640, 270));
            draw.DrawEllipse(Paint(0x3F4A5A), null, new Avalonia.Point(130, 390), 210, 100);
            var tower = new Avalonia.Media.StreamGeometry();
            using (var path = tower.Open())
            {
                // A closed, filled trapezoid, 60 pixels wide at y 350 and 36 pixels wide at y 170.
                path.BeginFigure(new Avalonia.Point(170, 350), true);
                path.LineTo(new Avalonia.Point(230, 350));
                path.LineTo(new Avalonia.Point(218, 170));
                path.LineTo(new Avalonia.Point(182, 170));
                path.EndFigure(true);
            }
            draw.DrawGeometry(Paint(0xFAFAFA), null, tower);
            // Two rectangles stacked on the tower top: the first spans y 144 to 170, the second y
            // 134 to 144.
            draw.FillRectangle(Paint(0xC13E4B), new Avalonia.Rect(178, 144, 44, 26));
            draw.FillRectangle(Paint(0x3F4A5A), new Avalonia.Rect(174, 134, 52, 10));
        }

        // Encodes the bitmap as PNG in memory and returns the bytes.
        using var stream = new MemoryStream();
        bitmap.Save(stream, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }
}
