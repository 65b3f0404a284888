/*
 * Bundles a session's text and recognition, with optional delivery and utterance id.
 */
using FreeVoice.Engine;
using FreeVoice.Platform;
namespace FreeVoice.Windows;
public sealed record SessionResult(string Text,RecognitionResult Recognition,DeliveryResult? Delivery,Guid? UtteranceId);
