namespace Zenvivia.UI.Chat;

/// <summary>What a pending question asks for: an answer, a file, or the model for an image or a video.</summary>
public enum QuestionKind
{
	Question,
	File,
	ImageModel,
	VideoModel,
}
