/*
 * Draws four hangar screens with Unity's immediate-mode GUILayout: the species shop, the garage
 * list of owned beasts with pilot cosmetics, the relic list and the achievements list. Each method
 * reads the GameManager's Profile on every GUI pass to build labels and button states. Every click
 * is handed to Do(...) as a lambda that calls GameManager or edits the profile. GUI.enabled is
 * turned off around unaffordable or unavailable buttons and set back to true right after, so it
 * does not leak into later controls. The garage also writes the class fields editUid, tab, scroll
 * and confirmRelease, which carry choices across frames.
 */
using UnityEngine;
using System.Collections.Generic;
using MecaBestias;
using static MecaBestias.UIKit;

namespace MecaBestias {
    /// <summary>Hangar: comprar bestias, gestionar tu garaje al completo,
    /// equipar armas/armaduras y mejorarlas en laboratorio.</summary>
    public partial class HangarUI : MonoBehaviour {
        /// <summary>
        /// Lists every species not flagged wildOnly, each in its own panel with portrait, stats,
        /// special ability, current price and a buy button.
        /// </summary>
        void DrawShop(GameManager gm){
            var p = gm.Profile;
            GUILayout.Label(L.T("Compra una mecabestia. Todas empiezan en nivel 1 con un Cañón de Pulso I."),Small);
            GUILayout.Label(Col(L.T("Hay 3 especies que no se venden: Aguijón (Desierto), Ígneo (Volcán) y Escarcha (Tundra). Solo se consiguen domándolas en su bioma. Céfiro, la voladora, vive en las cumbres; Marea, la anfibia, en los lagos."),MiniMap.GoalColor),Small);
            foreach(var sp in Catalog.Species){
                if(sp.wildOnly) continue;
                // Counts owned copies of this species by scanning the whole beast list once per
                // species.
                int owned=0;foreach(var b in p.beasts) if(b.speciesId==sp.id) owned++;
                GUILayout.BeginVertical(Panel);GUILayout.BeginHorizontal();
                LayoutImage(ArtLibrary.Portrait(sp.id),240,160,1.5f,false);
                GUILayout.Space(14);
                // The text column is contentW minus 490, but never narrower than 400: contentW
                // 1000 gives 510, and contentW 800 gives 400.
                GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(400f,contentW-490f)));
                GUILayout.Label($"<b>{sp.name}</b>  {Col(sp.animal+(sp.archetype==Archetype.Biped?L.T(" · bípedo"):L.T(" · cuadrúpedo")),Muted)}"+(owned>0?Col(L.T("   (tienes ")+owned+")",Cyan):""),Big);
                GUILayout.Label(sp.description,Small);
                GUILayout.Label(L.T("Vida ")+sp.hp+L.T(" · Velocidad ")+sp.speed+L.T(" · Defensa ")+sp.defense+L.T(" · Fuego x")+sp.firepower.ToString("F2")+L.T(" · Capacidad ")+sp.capacity+L.T(" · Salto ")+sp.jump,Label);
                GUILayout.Label(Col(L.T("Especial: ")+sp.specialName,Accent)+" — "+sp.specialDesc,Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.BeginVertical(GUILayout.Width(190));
                // El precio sale del historial de compras.
                int price=Progression.BuyPrice(p,sp);
                GUILayout.Label($"<b>{price} cr</b>",Big);
                // The note appears only when the computed price is above the species' base price.
                if(price>sp.price) GUILayout.Label(Col(L.T("Normal: ")+sp.price+L.T(" cr. Sube con cada compra; domar sale gratis."),Muted),Small);
                // The buy button stays clickable when credits exactly equal the price.
                GUI.enabled=p.credits>=price;
                // The lambda given to Do captures this local rather than the loop variable.
                var spCopy=sp;
                if(GUILayout.Button(L.T("Comprar"),Button,GUILayout.Height(40))) Do(()=>gm.BuySpecies(spCopy));
                GUI.enabled=true;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();GUILayout.EndVertical();GUILayout.Space(6);
            }
        }

        // Salta al siguiente traje/casco ya desbloqueado saltándose los bloqueados; si no queda
        // ninguno distinto del actual, devuelve el mismo.
        static int NextOwned(int cur,int count,System.Func<int,bool> owned){
            // Walks forward with wrap-around and returns the first owned index. With cur=2,
            // count=5 and owned {0,2,4}, k=1 checks 3, then k=2 returns 4. Starting from cur=4, it
            // wraps and returns 0. If count is 0, the loop never runs and cur is returned.
            for(int k=1;k<=count;k++){int i=(cur+k)%count;if(owned(i)) return i;}
            return cur;
        }
        // Primer traje/casco (sin contar el 0, el de serie) que todavía no cumple la condición;
        // -1 si ya los tienes todos.
        static int FirstMissing(int count,System.Func<int,bool> owned){
            // Starts at 1, so index 0 is never reported. With count=4 and owned {0,1,3}, it
            // returns 2.
            for(int i=1;i<count;i++) if(!owned(i)) return i;
            return -1;
        }

        void DrawGarage(GameManager gm){
            var p=gm.Profile;
            // Returns before any garage layout is opened, so nothing else on this screen is drawn
            // for an empty garage.
            if(p.beasts.Count==0){GUILayout.Label(L.T("Aún no tienes bestias. Ve al Concesionario."),Label);return;}
            // Si llegas al límite del garaje, el contador se pinta en rojo; no se descarta nada.
            int cap=Town.BeastCap(p);
            // The counter turns red once the beast count reaches the cap, for example at 5/5.
            GUILayout.Label(L.T("Garaje ")+Col(p.beasts.Count+"/"+cap,p.beasts.Count>=cap?new Color(1f,.5f,.4f):Cyan)+"   "+Col(L.T("Doma bestias salvajes debilitándolas (<20% vida) y manteniendo T junto a ellas. Bestias domadas: ")+p.tamedCount,Muted),Small);
            // Pilot outfit & helmet.
            if(Content.On(Content.Feature.Personalizacion)){
            GUILayout.BeginHorizontal(Panel);
            GUILayout.Label(L.T("<b>Tu piloto</b>"),Label,GUILayout.Width(130));
            // The next suit and helmet are computed every frame, before the buttons are drawn, so
            // a click passes an index that was already worked out.
            int ns = NextOwned(p.pilotSuit,Outfits.SuitNames.Length,i => Outfits.SuitOwned(p,i));
            int nh = NextOwned(p.pilotHelmet,Outfits.HelmetNames.Length,i => Outfits.HelmetOwned(p,i));
            // A negative price counts as "satisfied", so items that cannot be bought are never
            // offered. With prices {0,500,-1,800} and only suit 1 owned, bs is 3.
            int bs = FirstMissing(Outfits.SuitNames.Length,i => Outfits.SuitOwned(p,i)||Outfits.SuitPrice[i]<0);
            int bh = FirstMissing(Outfits.HelmetNames.Length,i => Outfits.HelmetOwned(p,i)||Outfits.HelmetPrice[i]<0);
            GUILayout.BeginVertical();
            // The same SetOutfit call is used for both cycling and buying; false targets the suit
            // and true the helmet. The clamp keeps the label lookup inside the names array even if
            // the stored index is out of range.
            if(GUILayout.Button(L.T("Traje: ")+Outfits.SuitNames[Mathf.Clamp(p.pilotSuit,0,Outfits.SuitNames.Length-1)]+"  ►",Button,GUILayout.Height(36))) Do(()=>gm.SetOutfit(false,ns));
            if(bs>=0 && GUILayout.Button(Col(L.T("Comprar traje ")+Outfits.SuitNames[bs]+" ("+Outfits.SuitPrice[bs]+L.T(" cr)"),Muted),Button,GUILayout.Height(30))) Do(()=>gm.SetOutfit(false,bs));
            GUILayout.EndVertical();
            GUILayout.BeginVertical();
            if(GUILayout.Button(L.T("Casco: ")+Outfits.HelmetNames[Mathf.Clamp(p.pilotHelmet,0,Outfits.HelmetNames.Length-1)]+"  ►",Button,GUILayout.Height(36))) Do(()=>gm.SetOutfit(true,nh));
            if(bh>=0 && GUILayout.Button(Col(L.T("Comprar casco ")+Outfits.HelmetNames[bh]+" ("+Outfits.HelmetPrice[bh]+L.T(" cr)"),Muted),Button,GUILayout.Height(30))) Do(()=>gm.SetOutfit(true,bh));
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            }
            foreach(var b in p.beasts){
                var sp=Catalog.GetSpecies(b.speciesId);
                // A beast counts as deployed when the deployed instance holds this exact BeastData
                // reference.
                bool deployed= gm.Deployed!=null && gm.Deployed.data==b;
                bool active=p.activeBeastUid==b.uid;
                // Health at or below 0.1% counts as broken. A broken beast cannot be deployed or
                // taken as a companion.
                bool broken = b.hpFraction<=0.001f;
                bool isCompanion=p.IsCompanion(b.uid);
                var mission=Expeditions.Find(p,b);
                GUILayout.BeginVertical(Panel);
                GUILayout.BeginHorizontal();
                float frac;
                LayoutImage(ArtLibrary.BeastImage(b,out frac),180,120,frac,true);
                GUILayout.Space(14);
                GUILayout.BeginVertical();
                // Later assignments override earlier ones. The status priority is therefore ranch,
                // then expedition, then companion, then deployed, broken or in hangar.
                string state = deployed?Col(L.T("DESPLEGADA"),new Color(.5f,1,.5f)) : broken?Col(L.T("INUTILIZADA"),new Color(1f,.4f,.3f)) : Col(L.T("en hangar"),Muted);
                if(isCompanion) state = Col(L.T("COMPAÑERA"),new Color(.55f,1f,.85f)) + (broken?Col(L.T(" (inutilizada)"),new Color(1f,.4f,.3f)):"");
                if(mission!=null) state = Col(L.T("DE EXPEDICIÓN · ")+Expeditions.RemainingText(mission),new Color(.95f,.75f,.35f));
                if(b.onRanch) state = Col(L.T("EN EL RANCHO"),new Color(.55f,.85f,.4f));
                GUILayout.Label($"<b>{b.DisplayName}</b>  "+Col(sp.animal,Muted)+"   "+state+(active?Col(L.T("   ● ACTIVA"),Accent):""),Big);
                // Línea de tratos: mostrar rasgo y potencial ayuda a decidir si domar, liberar o quedártela.
                if(b.tamed || b.Trait!=EnemyTrait.Normal || b.potential!=0f){
                    string trata = b.tamed? L.T("Domada"):"";
                    if(b.Trait!=EnemyTrait.Normal) trata += (trata!=""?" · ":"")+Col(Catalog.TraitName(b.Trait),Catalog.TraitColor(b.Trait));
                    // Potential is shown as a signed percentage: 0.15 becomes "(+15%)" and -0.1
                    // becomes "(-10%)". A zero potential appears, as "+0%", only on tamed beasts.
                    if(b.tamed || b.potential!=0f) trata += (trata!=""?" · ":"")+L.T("Potencial ")+Col(BeastData.PotentialName(b.potential)+" ("+(b.potential>=0f?"+":"")+Mathf.RoundToInt(b.potential*100f)+"%)",BeastData.PotentialColor(b.potential));
                    GUILayout.Label(trata,Small);
                }
                GUILayout.Label(L.T("Nivel ")+b.level+"/"+Progression.MaxLevel(b)+L.T(" · Pureza ")+b.purity+"/"+Progression.MaxPurity+L.T(" · Sincronía ")+b.sync.ToString("F0")+L.T("% · Vida ")+Mathf.RoundToInt(b.hpFraction*100)+"%",Label);
                var wdef=Catalog.GetPart(b.weaponId); var adef=Catalog.GetArmor(b.armorId);
                // The armor name gets the "Armadura " prefix unless English is active or the name
                // already starts with it. A missing weapon part is shown as "-".
                GUILayout.Label((L.En||adef.name.StartsWith("Armadura")?adef.name:L.T("Armadura ")+adef.name)+" · "+(wdef!=null?wdef.name:"-"),Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.BeginVertical(GUILayout.Width(230));
                var bb=b;
                // A beast on an expedition gets only the claim and edit buttons. The branch then
                // closes the same three layout groups opened above before continuing, so every
                // Begin still has a matching End.
                if(mission!=null){
                    if(Expeditions.IsDone(mission)){
                        if(GUILayout.Button(L.T("Recoger expedición"),Button)){var m=mission;Do(()=>gm.ClaimExpedition(m));}
                    } else {GUI.enabled=false;GUILayout.Button(L.T("De expedición"),Button);GUI.enabled=true;}
                    if(GUILayout.Button(L.T("Equipar / mejorar"),Button)){Do(()=>{editUid=bb.uid;tab=Tab.Taller;scroll=Vector2.zero;});}
                    GUILayout.EndVertical();GUILayout.EndHorizontal();GUILayout.EndVertical();GUILayout.Space(6);
                    continue;
                }
                // Sets the active beast directly on the profile and saves it straight away.
                if(!active && GUILayout.Button(L.T("Hacer activa"),Button)){Do(()=>{gm.Profile.activeBeastUid=bb.uid;gm.Save();});}
                // Opens this beast in the Taller tab and resets the scroll position.
                if(GUILayout.Button(L.T("Equipar / mejorar"),Button)){Do(()=>{editUid=bb.uid;tab=Tab.Taller;scroll=Vector2.zero;});}
                if(GUILayout.Button(L.T("Pintura: ")+Paints.Names[Mathf.Clamp(b.paint,0,Paints.Names.Length-1)]+"  ►",Button)){
                    // The next unlocked paint is worked out only on click. If it is the current
                    // paint, a hint toast is shown instead.
                    int np = NextOwned(b.paint,Paints.Names.Length,i => Paints.Unlocked(p,i));
                    // Si no hay otra pintura desbloqueada, avisamos de cómo conseguirlas.
                    if(np!=b.paint) Do(()=>gm.SetPaint(bb,np));
                    else Do(()=>gm.Toast(L.T("Desbloquea pinturas con logros (Registro → Logros)."),4f));
                }
                if(Content.On(Content.Feature.Personalizacion)){
                    int nd = NextOwned(b.decal,Decals.Names.Length,i => Decals.Owned(p,i));
                    // Solo se ofrece comprar una calcomanía comprable que aún no tienes.
                    int bd = FirstMissing(Decals.Names.Length,i => Decals.Owned(p,i)||!Decals.Buyable(i));
                    if(GUILayout.Button(L.T("Calcomanía: ")+Decals.Names[Mathf.Clamp(b.decal,0,Decals.Names.Length-1)]+" ►",Button)) Do(()=>gm.SetDecal(bb,nd));
                    if(bd>=0 && GUILayout.Button(Col(L.T("Comprar ")+Decals.Names[bd]+" ("+Decals.Price[bd]+L.T(" cr)"),Muted),Button)) Do(()=>gm.SetDecal(bb,bd));
                }
                // Exhibir en la Plaza de trofeos: solo una bestia a la vez.
                if(p.displayBeastUid!=b.uid && GUILayout.Button(L.T("Exhibir en la plaza"),Button)){
                    Do(()=>{gm.Profile.displayBeastUid=bb.uid;gm.Toast(bb.DisplayName+L.T(" ahora se exhibe en la Plaza de trofeos del pueblo."),4f);gm.Save();});
                }
                if(!deployed){
                    GUI.enabled=!broken;
                    if(GUILayout.Button(L.T("Desplegar"),Button)){Do(()=>gm.Deploy(bb,false));}
                    GUI.enabled=true;
                } else if(GUILayout.Button(L.T("Guardar en hangar"),Button)) Do(()=>gm.Recall(false));
                // The whole repair block appears only when the repair cost is positive.
                int repairCost=Progression.RepairCost(b);
                if(repairCost>0){
                    bool free=gm.FirstRepairFree(b);
                    // Repair is clickable when this beast's first repair is free or the credits
                    // cover the cost.
                    GUI.enabled=free||p.credits>=repairCost;
                    // Descuento de novato según el nivel: se indica en el botón.
                    float noviceMult=Progression.NoviceRepairMult(b.level);
                    // The 0.999 threshold ignores float noise around 1. A multiplier of 0.75 shows
                    // " · novato −25%", while 1.0 shows no tag.
                    string noviceTag = noviceMult<0.999f ? L.T(" · novato −")+Mathf.RoundToInt((1f-noviceMult)*100)+"%" : "";
                    if(GUILayout.Button(free?Col(L.T("Reparar (gratis)"),new Color(.5f,1,.6f)):L.T("Reparar (")+repairCost+" cr"+noviceTag+")",Button)) Do(()=>gm.Repair(bb));
                    GUI.enabled=true;
                    // The kit button depends only on having kits, not on credits.
                    if(p.repairKits>0 && GUILayout.Button(Col(L.T("Usar kit de reparación (")+p.repairKits+")",new Color(.5f,1,.6f)),Button)) Do(()=>gm.RepairWithKit(bb));
                    // Sin créditos suficientes se puede pedir la reparación con Shadow.
                    if(!free && p.credits<repairCost && CloudSave.Enabled)
                        if(GUILayout.Button(Col(L.T("Reparar con Shadow (")+Progression.ShadowRepairPrice(repairCost)+")",new Color(.75f,.6f,1f)),Button)) CloudSave.AskRepair(new List<BeastData>{bb},false);
                }
                // Party and release controls are drawn only while the beast is not deployed.
                if(!deployed){
                    if(isCompanion){
                        if(GUILayout.Button(L.T("Quitar de la party"),Button)) Do(()=>gm.RemoveCompanion(bb));
                    } else {
                        GUI.enabled=!broken;
                        if(GUILayout.Button(L.T("Llevar de compañera (")+p.companionUids.Count+"/"+Guilds.CompanionSlots(p)+")",Button)) Do(()=>gm.SetCompanion(bb));
                        GUI.enabled=true;
                    }
                    // Release takes two clicks. The first stores the uid in confirmRelease, and
                    // the next frame shows the confirmation button. The shown reward is 10 ×
                    // level, so a level 7 beast shows +70. Release is not offered when only one
                    // beast remains.
                    if(confirmRelease==b.uid){
                        if(GUILayout.Button(Col(L.T("¿Seguro? Liberar (+")+(10*b.level)+L.T(" chat.)"),new Color(1f,.6f,.5f)),Button)){confirmRelease=null;Do(()=>gm.ReleaseBeast(bb));}
                    } else if(p.beasts.Count>1 && GUILayout.Button(L.T("Liberar"),Button)) confirmRelease=b.uid;
                }
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();GUILayout.EndVertical();GUILayout.Space(6);
            }
        }
        void DrawRelics(GameManager gm){
            var p=gm.Profile;
            // A null equipped list counts as zero equipped relics.
            int equipped=p.relicsEquipped!=null?p.relicsEquipped.Count:0;
            GUILayout.Label(L.T("<b>RELIQUIAS</b>  ")+Col(L.T("equipadas ")+equipped+"/"+Relics.Slots,Cyan),Title);
            GUILayout.Label(Col(L.T("Objetos pasivos del piloto. Salen de mazmorras (40%), titanes (30%), el Guardián Celeste (50%), Varkos y la Torre. Repetidas = 5 fragmentos."),Muted),Small);
            for(int i=0;i<Relics.Ids.Length;i++){
                string rid=Relics.Ids[i];
                bool own=Relics.Owned(p,rid),eq=Relics.Equipped(p,rid);
                GUILayout.BeginHorizontal(Panel);
                // An unowned relic shows neither its name nor its description.
                GUILayout.Label((own?"<b>"+Col(Relics.Names[i],eq?MiniMap.GoalColor:Color.white)+"</b>":Col(L.T("??? (sin encontrar)"),Muted))+"   "+Col(own?Relics.Desc[i]:"",Muted),Label);
                GUILayout.FlexibleSpace();
                // Unowned relics get a disabled button. Toggle handles both equipping and
                // unequipping.
                GUI.enabled=own;
                if(GUILayout.Button(eq?L.T("Quitar"):L.T("Equipar"),eq?TabOn:Button,GUILayout.Width(160),GUILayout.Height(34)))
                    Do(()=>Relics.Toggle(gm,rid));
                GUI.enabled=true;
                GUILayout.EndHorizontal();
            }
        }

        void DrawAchievements(GameManager gm){
            var p=gm.Profile;
            GUILayout.Label(L.T("<b>LOGROS</b>  ")+Col(Achievements.Count(p)+"/"+Achievements.All.Count,Cyan),Title);
            var titles=Achievements.Titles(p);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Título que muestras: "),Label,GUILayout.Width(200));
            if(titles.Count==0) GUILayout.Label(Col(L.T("(aún no tienes títulos)"),Muted),Label);
            else {
                // "Ninguno" is highlighted when the title is null or empty, and clicking it stores
                // an empty title.
                if(GUILayout.Button(L.T("Ninguno"),string.IsNullOrEmpty(p.title)?TabOn:UIKit.Tab,GUILayout.Height(32))) Do(()=>gm.SetTitle(""));
                // The lambda captures the per-iteration copy tc.
                foreach(var t in titles){string tc=t;
                    if(GUILayout.Button(t,p.title==t?TabOn:UIKit.Tab,GUILayout.Height(32))) Do(()=>gm.SetTitle(tc));
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Col(L.T("Las pinturas desbloqueadas se aplican en \"Mis bestias\" (botón Pintura)."),Muted),Small);
            GUILayout.Space(6);
            foreach(var a in Achievements.All){
                bool got=Achievements.Has(p,a.id);
                GUILayout.BeginHorizontal(Panel);
                GUILayout.Label(got?Col("●",new Color(.5f,1,.5f)):Col("○",Muted),Big,GUILayout.Width(30));
                GUILayout.BeginVertical();
                GUILayout.Label($"<b>{(got?a.name:Col(a.name,Muted))}</b>   "+Col(a.desc,Muted),Label);
                GUILayout.Label(Col(L.T("Premio: ")+Achievements.RewardText(a),got?MiniMap.GoalColor:new Color(.6f,.6f,.6f)),Small);
                GUILayout.EndVertical();
                // A 40×40 colour swatch is drawn only for achievements whose paint index is above
                // 0, using that index into Paints.Colors.
                if(a.paint>0) Fill(GUILayoutUtility.GetRect(40,40,GUILayout.Width(40),GUILayout.Height(40)),Paints.Colors[a.paint]);
                GUILayout.EndHorizontal();
            }
        }
    }
}
