/*
 * Edits a working copy of a macro table in a dialog, with the macro list on one side and the
 * chosen macro's steps on the other. The constructor copies each macro and its step list, so
 * changes reach the caller only through Edited after Save sets DialogResult. Every edit changes
 * the macros list or a macro's Steps first, then calls ShowList, ShowLabels or ShowSteps to
 * rebuild the bound lists. The filling flag keeps those rebuilds from re-entering the change
 * handlers.
 */
namespace Fenneza;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenneza.Live;
using Microsoft.Win32;

/// <summary>
/// 매크로 표를 다듬는 창 — 왼쪽에서 매크로를 고르고 오른쪽에서 단계를 짜 붙인다.
/// 단계 추가는 칸이 아니라 단추 아래 뜨는 메뉴 한 갈래에서 곧장 들어간다. 저장을 누르면 고친 표를 돌려준다.
/// </summary>
public partial class MacroWindow : Window
{
    /// <summary>왼쪽 목록에 보일 한 줄(매크로 + 이름표).</summary>
    private sealed record Row(Macro Macro, string Label);

    private readonly List<Macro> macros;
    /// <summary>
    /// True while code itself sets ItemsSource, SelectedItem or Text, so the SelectionChanged and
    /// TextChanged handlers ignore those changes instead of reloading or renaming.
    /// </summary>
    private bool filling;

    public MacroWindow(IEnumerable<Macro> current)
    {
        this.InitializeComponent();
        // Each Steps list is a new list, so adding, removing or swapping steps here leaves the
        // caller's macros unchanged.
        this.macros = current.Select(m => new Macro { Id = m.Id, Name = m.Name, Steps = m.Steps.ToList() }).ToList();
        this.ShowList(this.macros.FirstOrDefault());
    }

    /// <summary>창을 닫으며 고친 표.</summary>
    public IReadOnlyList<Macro> Edited => this.macros;

    private Macro Chosen => (this.Macros.SelectedItem as Row)?.Macro;

    private void ShowList(Macro select)
    {
        this.ShowLabels(select);
        this.ShowChosen();
    }

    /// <summary>이름표만 다시 매긴다(단계 표는 그대로).</summary>
    private void ShowLabels(Macro select)
    {
        this.filling = true;
        // Labels are numbered from one with trimmed names: index 0 named "  Intro " becomes "1.
        // Intro", and a blank name shows the placeholder.
        var rows = this.macros.Select((m, k) => new Row(m, $"{k + 1}. {(string.IsNullOrWhiteSpace(m.Name) ? "이름 없음" : m.Name.Trim())}")).ToList();
        this.Macros.ItemsSource = rows;
        // The selection stays on the same macro after the rows are rebuilt. With no match, or a
        // null select, nothing is selected.
        this.Macros.SelectedItem = rows.FirstOrDefault(r => r.Macro == select);
        this.filling = false;
    }

    private void ShowChosen()
    {
        var macro = this.Chosen;
        // With no macro chosen the editor is disabled and the name box is cleared, and the step
        // list shows empty.
        this.Editor.IsEnabled = macro != null;
        this.filling = true;
        this.MacroName.Text = macro?.Name ?? "";
        this.filling = false;
        this.ShowSteps(null);
    }

    private void ShowSteps(int? select)
    {
        // The list control gets a copy of Steps each time, so it always shows the current order
        // after an edit.
        var steps = this.Chosen?.Steps.ToList() ?? new List<MacroStep>();
        this.Steps.ItemsSource = steps;
        // The selection is set only for an index inside the list. Null or -1 leaves the step list
        // unselected.
        if (select is { } k && k >= 0 && k < steps.Count)
        {
            this.Steps.SelectedIndex = k;
        }
    }

    private void OnMacroChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!this.filling)
        {
            this.ShowChosen();
        }
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        if (this.filling || this.Chosen is not { } macro)
        {
            return;
        }

        macro.Name = this.MacroName.Text;
        // Rebuilding only the labels keeps the chosen macro and the typing in the name box. The
        // filling flag stops ShowChosen from running and resetting the steps.
        this.ShowLabels(macro); // 이름표만 다시 매기고 단계 선택은 그대로
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // The number is taken before the add, so with two macros the new one is named "매크로 3".
        var macro = new Macro { Name = $"매크로 {this.macros.Count + 1}" };
        this.macros.Add(macro);
        this.ShowList(macro);
        this.MacroName.Focus();
        this.MacroName.SelectAll();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (this.Chosen is not { } macro)
        {
            return;
        }

        var at = this.macros.IndexOf(macro);
        this.macros.Remove(macro);
        // The selection goes to the macro that took the deleted one's place, or to the new last
        // one. Deleting index 2 of 3 selects index min(2, 1) = 1.
        this.ShowList(this.macros.Count == 0 ? null : this.macros[Math.Min(at, this.macros.Count - 1)]);
    }

    private void OnMacroUp(object sender, RoutedEventArgs e) => this.MoveMacro(-1);

    private void OnMacroDown(object sender, RoutedEventArgs e) => this.MoveMacro(+1);

    private void MoveMacro(int by)
    {
        if (this.Chosen is not { } macro)
        {
            return;
        }

        var a = this.macros.IndexOf(macro);
        var b = a + by;
        // Moving the first macro up or the last one down does nothing.
        if (b < 0 || b >= this.macros.Count)
        {
            return;
        }

        (this.macros[a], this.macros[b]) = (this.macros[b], this.macros[a]);
        this.ShowLabels(macro);
    }

    /// <summary>단계 추가 — 단추 아래 메뉴가 뜨고, 거기서 고른 단계가 곧장 붙는다.</summary>
    private void OnAddStep(object sender, RoutedEventArgs e)
    {
        if (this.Chosen is not { } macro)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = this.AddStep, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The menu is rebuilt on each click. Each choice captures the macro chosen when the menu
        // opened.
        foreach (var step in MacroStep.Simple)
        {
            this.AddChoice(menu, macro, step.Label, () => step);
        }

        menu.Items.Add(new Separator());
        // Each known extension gets a "*" prefix and is joined with ";" to form a file-dialog
        // filter pattern.
        var pictures = string.Join(";", Media.MediaStore.Pictures.Select(x => "*" + x));
        var clips = string.Join(";", Media.MediaStore.Clips.Select(x => "*" + x));
        this.AddChoice(menu, macro, "배경 지정…", () =>
        {
            var file = this.Pick("배경으로 지정할 그림·영상", $"그림·영상|{pictures};{clips}");
            return file == null ? null : new MacroStep("background", file);
        });
        this.AddChoice(menu, macro, "영상 재생…", () =>
        {
            var file = this.Pick("따로 띄울 영상", $"영상|{clips}");
            return file == null ? null : new MacroStep("video", file);
        });
        this.AddChoice(menu, macro, "소품 올리기…", () =>
        {
            var file = this.Pick("가사 위에 올릴 그림", $"그림|{pictures}");
            return file == null ? null : new MacroStep("prop", file);
        });
        this.AddChoice(menu, macro, "공지 추가…", () =>
        {
            var text = PromptWindow.Ask(this, "공지", "띄울 공지 문구", "");
            return text == null || string.IsNullOrWhiteSpace(text) ? null : new MacroStep("message", Text: text.Trim());
        });
        this.AddChoice(menu, macro, "카운트다운…", () =>
        {
            var minutes = PromptWindow.Ask(this, "카운트다운", "몇 분 (1~180)", "5");
            // Cancel, text that is not a number, or a value outside 1 to 180 (such as "0") adds
            // nothing.
            if (minutes == null || !int.TryParse(minutes.Trim(), out var m) || m is < 1 or > 180)
            {
                return null;
            }

            return new MacroStep("countdown", Minutes: m);
        });
        menu.IsOpen = true;
    }

    /// <summary>메뉴의 한 줄 — 누르면 단계를 만들어 매크로 끝에 붙이고, 새 단계를 고른다.</summary>
    private void AddChoice(ContextMenu menu, Macro macro, string header, Func<MacroStep> make)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            // A null from make means the user cancelled or gave bad input, and no step is added.
            if (make() is { } step)
            {
                macro.Steps.Add(step);
                this.ShowSteps(macro.Steps.Count - 1);
            }
        };
        menu.Items.Add(item);
    }

    private string Pick(string title, string filter)
    {
        var open = new OpenFileDialog { Title = title, Filter = $"{filter}|모든 파일|*.*", InitialDirectory = AppPaths.Root };
        // ShowDialog returns a nullable bool, so only an explicit true gives a file name.
        return open.ShowDialog(this) == true ? open.FileName : null;
    }

    private void OnStepUp(object sender, RoutedEventArgs e) => this.MoveStep(-1);

    private void OnStepDown(object sender, RoutedEventArgs e) => this.MoveStep(+1);

    private void MoveStep(int by)
    {
        if (this.Chosen is not { } macro || this.Steps.SelectedIndex < 0)
        {
            return;
        }

        var a = this.Steps.SelectedIndex;
        var b = a + by;
        if (b < 0 || b >= macro.Steps.Count)
        {
            return;
        }

        (macro.Steps[a], macro.Steps[b]) = (macro.Steps[b], macro.Steps[a]);
        // The selection moves with the swapped step, so repeated presses keep moving the same
        // step.
        this.ShowSteps(b);
    }

    private void OnStepRemove(object sender, RoutedEventArgs e)
    {
        if (this.Chosen is not { } macro || this.Steps.SelectedIndex < 0)
        {
            return;
        }

        var at = this.Steps.SelectedIndex;
        macro.Steps.RemoveAt(at);
        // Removing the only step gives Min(0, -1) = -1, which ShowSteps treats as no selection.
        this.ShowSteps(Math.Min(at, macro.Steps.Count - 1));
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        foreach (var macro in this.macros)
        {
            // Blank names get the placeholder and other names are trimmed before the table is
            // returned.
            macro.Name = string.IsNullOrWhiteSpace(macro.Name) ? "이름 없음" : macro.Name.Trim();
        }

        this.DialogResult = true;
    }
}
