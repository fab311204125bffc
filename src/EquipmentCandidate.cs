/*
 * Declares immutable records for equipment: a text line with an optional enchant level, a slot id
 * with its label, and a scored candidate with its slots, levels and optional modifier options,
 * readings and warnings.
 */
using System.Collections.Concurrent;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
namespace Obronex.Meter;
internal sealed record EquipmentLine(string Text, int? Enchant);
internal sealed record EquipmentSlot(string Id, string Label);
internal sealed record EquipmentCandidate(string Id, string Name, string Icon, string[] Slots, double Score, bool Exact, int[] Levels,EquipmentModifierSection[]? ModifierOptions=null,EquipmentModifierReading[]? ModifierReadings=null,string[]? ModifierWarnings=null);
