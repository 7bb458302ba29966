/*
 * Pairs a reminder sound choice with its display label.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.ViewModels;

public sealed record ReminderSoundOption(ReminderSoundChoice Value, string Label);
