namespace FreeVoice.Windows;

/// <summary>
/// Ready and Recovery are the idle phases; every other phase counts as busy. The names are
/// compared as strings by CapsuleEvidenceGate and written into evidence.
/// </summary>
public enum InputPhase { Ready, Starting, Recording, Recognizing, Delivering, Canceling, Recovery }
