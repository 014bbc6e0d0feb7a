/*
 * Draws an immediate-mode dialog panel for whichever talker is set, either the commander or the
 * bounty board, and turns button presses into deferred actions. Open records the talker and builds
 * the commander's text once from the mission system, or regenerates the board offers when no
 * bounty is active. OnGUI runs every frame while a talker is set and hands off to DrawCommander or
 * DrawBoard. Buttons only store a lambda in pending, and Update runs it on a later frame, so
 * mission changes and closing happen outside the GUI layout pass.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Diálogos con PNJ: el comandante da la misión principal y recibe los informes; el tablón
    /// ofrece y gestiona los encargos.
    /// </summary>
    public class DialogUI : MonoBehaviour
    {
        MissionSystem.Talker who = MissionSystem.Talker.None;
        string commanderText;            // línea del comandante (cuando no informa una misión)
        /// <summary>
        /// Holds at most one queued button action, so a second press before the next Update
        /// replaces the first.
        /// </summary>
        Action pending;
        Vector2 scroll;

        /// <summary>
        /// Close resets who to None, which is the only thing that makes this false.
        /// </summary>
        public bool IsOpen => who != MissionSystem.Talker.None;

        public void Open(MissionSystem.Talker t)
        {
            var gm = GameManager.Instance;
            var ms = gm.Missions;
            who = t; scroll = Vector2.zero;
            if (t == MissionSystem.Talker.Commander)
            {
                // A null text marks the report state: DrawCommander shows the report only while
                // the text is null and news is still pending.
                if (ms.CommanderHasNews) commanderText = null;          // la línea es su informe
                else if (ms.StoryFinished)
                    commanderText = L.T("Los tres guardianes han caído gracias a ti. Si quieres seguir ganando créditos, revisa el tablón de encargos.");
                else
                {
                    var st = gm.Profile.story;
                    // The progress suffix in parentheses is added only when ProgressText returns a
                    // non-empty string, and it is fetched twice for that check.
                    commanderText = ms.CurrentStory.intro + "\n\n" +
                        UIKit.Col(L.T("Objetivo: "), UIKit.Accent) + ms.Describe(st) + (ms.ProgressText(st) != "" ? "  (" + ms.ProgressText(st) + ")" : "") + "\n" +
                        UIKit.Col(L.T("Recompensa: ") + MissionSystem.RewardText(st), Color.gray);
                }
            }
            else if (t == MissionSystem.Talker.Board && !gm.Profile.bountyActive)
                ms.GenerateOffers();
            Sfx.Play2D(Sfx.Click, 1f);
        }

        public void Close() { who = MissionSystem.Talker.None; commanderText = null; }

        void Update()
        {
            // Pending is cleared before the call, so the action runs only once even if it throws.
            if (pending != null) { var a = pending; pending = null; a(); }
        }

        void OnGUI()
        {
            var gm = GameManager.Instance;
            // Drawing is skipped while closed or while the game manager or its missions are not
            // yet available.
            if (!IsOpen || gm == null || gm.Missions == null) return;
            UIKit.Begin();
            GUI.depth = 0;
            float W = UIKit.W, H = UIKit.H;
            var ms = gm.Missions;
            // The 980 by 420 panel is centred horizontally, and its bottom edge sits 50 pixels
            // above the screen bottom (H - 470 + 420 = H - 50).
            var panel = new Rect((W - 980f) / 2f, H - 470f, 980f, 420f);
            UIKit.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.25f));
            GUI.Box(panel, GUIContent.none, UIKit.Panel);
            // A 6-pixel stripe on the left edge is red for the commander and the accent colour for
            // the board.
            UIKit.Fill(new Rect(panel.x, panel.y, 6f, panel.height), who == MissionSystem.Talker.Commander ? new Color(0.8f, 0.2f, 0.2f) : UIKit.Accent);
            GUILayout.BeginArea(new Rect(panel.x + 26f, panel.y + 16f, panel.width - 48f, panel.height - 32f));
            if (who == MissionSystem.Talker.Commander) DrawCommander(gm, ms); else DrawBoard(gm, ms);
            GUILayout.EndArea();
        }

        void DrawCommander(GameManager gm, MissionSystem ms)
        {
            GUILayout.Label(UIKit.Col(Story.GiverName.ToUpper(), new Color(1f, 0.45f, 0.4f)), UIKit.Title);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(270f));
            // Once TurnInStory fills commanderText, this branch and the reward button give way to
            // the greeting, the returned text and the Entendido button.
            if (commanderText == null && ms.CommanderHasNews)
            {
                GUILayout.Label(L.T("¡Buen trabajo con \"") + gm.Profile.story.title + "\", " + Ranks.Address(gm.Profile) + L.T("! Ven, aquí tienes lo prometido."), UIKit.Label);
            }
            else
            {
                GUILayout.Label(UIKit.Col(Ranks.Greeting(gm.Profile), Ranks.ColorOf(gm.Profile)), UIKit.Label);
                GUILayout.Label(commanderText ?? "", UIKit.Label);
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (commanderText == null && ms.CommanderHasNews)
            {
                if (GUILayout.Button(L.T("Recibir recompensa"), UIKit.Button, GUILayout.Width(260), GUILayout.Height(46)))
                    pending = () => { commanderText = ms.TurnInStory(); scroll = Vector2.zero; };
            }
            else if (GUILayout.Button(L.T("Entendido  [E]"), UIKit.Button, GUILayout.Width(220), GUILayout.Height(46)))
                pending = gm.CloseDialog;
            GUILayout.EndHorizontal();
        }

        void DrawBoard(GameManager gm, MissionSystem ms)
        {
            GUILayout.Label(UIKit.Col(Story.BoardName.ToUpper(), UIKit.Accent), UIKit.Title);
            var p = gm.Profile;
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(285f));
            // With an active bounty, only that bounty is listed and no offers are drawn.
            if (p.bountyActive)
            {
                var m = p.bounty;
                GUILayout.Label(L.T("Encargo en curso:"), UIKit.Small);
                GUILayout.BeginVertical(UIKit.Panel);
                GUILayout.Label("<b>" + m.title + "</b>", UIKit.Big);
                GUILayout.Label(ms.Describe(m) + (ms.ProgressText(m) != "" ? "   " + UIKit.Col(ms.ProgressText(m), UIKit.Cyan) : ""), UIKit.Label);
                GUILayout.Label(UIKit.Col(L.T("Recompensa: ") + MissionSystem.RewardText(m), UIKit.Accent), UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.Label(UIKit.Col(L.T("Solo puedes llevar un encargo a la vez. Al cumplirlo, la recompensa llega sola."), Color.gray), UIKit.Small);
            }
            else
            {
                // The count of completed bounties is shown only in this no-bounty view.
                GUILayout.Label(L.T("Elige un encargo. Se adaptan al nivel de tu bestia activa. Encargos cumplidos: ") + p.bountiesDone, UIKit.Small);
                foreach (var m in ms.Offers)
                {
                    GUILayout.BeginHorizontal(UIKit.Panel);
                    GUILayout.BeginVertical();
                    GUILayout.Label("<b>" + m.title + "</b>", UIKit.Big);
                    GUILayout.Label(ms.Describe(m) + (m.count > 1 ? "  (x" + m.count + ")" : ""), UIKit.Label);
                    GUILayout.Label(UIKit.Col(L.T("Recompensa: ") + MissionSystem.RewardText(m), UIKit.Accent), UIKit.Small);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    // The loop variable is copied so the deferred lambda keeps this offer.
                    var mc = m;
                    if (GUILayout.Button(L.T("Aceptar"), UIKit.Button, GUILayout.Width(150), GUILayout.Height(44)))
                        pending = () => { ms.AcceptBounty(mc); gm.CloseDialog(); };
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // The abandon button is shown only while a bounty is active.
            if (p.bountyActive && GUILayout.Button(L.T("Abandonar encargo"), UIKit.Button, GUILayout.Width(240), GUILayout.Height(44)))
                pending = () => { ms.AbandonBounty(); ms.GenerateOffers(); };
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(L.T("Cerrar  [E]"), UIKit.Button, GUILayout.Width(200), GUILayout.Height(44)))
                pending = gm.CloseDialog;
            GUILayout.EndHorizontal();
        }
    }
}
