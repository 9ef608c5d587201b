/*
 * Immutable record pairing two display texts with a Zahlart and MarkPaid flag.
 */
namespace PraxismanagerV2.Views.Windows;

public sealed record CoursePaymentOption(string DisplayText, string BatchDisplayText, string Zahlart, bool MarkPaid);
