// Stand-in for the game's MessageHud and TextInput: messages are printed to standard output ("[Center] text",
// localized); the text dialog keeps its receiver until the host answers it with Submit (host command `text WORDS`).
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) => Print(type, text);
    internal static void Print(MessageType type, string text) => Console.WriteLine("[" + type + "] " + Localize(text));
    internal static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_queuedSign != null;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        Console.WriteLine("[TextInput] " + MessageHud.Localize(topic) + " (up to " + charLimit + " characters): " + sign.GetText());
    }
    // The host's `text WORDS`: closes the dialog and hands the text to its receiver (the limit is shown, not enforced).
    public bool Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        if (sign == null) return false;
        m_queuedSign = null;
        sign.SetText(text ?? "");
        return true;
    }
}
