/*
 * Keeps a capped, ordered history of troubleshooting actions and their outcomes for one game and
 * symptom, and saves it to and restores it from a small XML document. Bind ties the journal to a
 * local executable path by storing a random salt and an HMAC of the normalised path, and Matches
 * later recomputes that HMAC to check whether a path is the same target. Record checks each entry
 * against the step catalogue and, given two qualifying snapshots, derives Steam, driver and
 * admin-flag comparisons. Encode and Decode apply the catalogue and state/outcome rules again, so
 * a file that breaks any of them is rejected whole rather than partly loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welvinix.Diagnostics {
/// <summary>
/// One journal entry. The Steam, driver and admin fields carry meaning only when
/// SameSessionComparison is true; otherwise they keep their default values, which Decode enforces.
/// </summary>
public sealed class ActionRecord {
 /// <summary>
 /// 1-based position in Records, rewritten by Record after every add so it runs 1..Count.
 /// </summary>
 public int Sequence;
 public string ActionId;
 public StepState State;
 public ActionOutcome Outcome;
 public SteamObservation SteamBefore;
 public SteamObservation SteamAfter;
 public ObservedChange DriverChange;
 public ObservedChange AdminChange;
 public bool SameSessionComparison;
}
public sealed class ActionJournal {
 /// <summary>
 /// Record trims to MaxRecords by dropping the oldest entry; Encode and Decode reject anything over
 /// either limit.
 /// </summary>
 public const int MaxRecords=64;
 public const int MaxBytes=32768;
 public readonly List<ActionRecord> Records = new List<ActionRecord>();
 public GameKind Game {get;private set;}
 public GameSymptom Symptom {get;private set;}
 /// <summary>
 /// Set only by Decode; Summary uses it to choose which status line to print.
 /// </summary>
 public bool Restored;
 /// <summary>
 /// Null until Bind or Decode, then 64 uppercase hex characters each: salt is the HMAC key and
 /// binding the HMAC of the bound path.
 /// </summary>
 private string salt, binding;
 public bool Bound {get{return salt!=null&&binding!=null;}}
 /// <summary>
 /// Lowercase hex fails, which fits the uppercase output of BitConverter.ToString used to build
 /// both values.
 /// </summary>
 private static bool Hex(string value){return value!=null&&System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[0-9A-F]{64}\z");}
 /// <summary>
 /// Keys HMAC-SHA256 with the 32 bytes decoded from the hex key and hashes the normalised path
 /// upper-cased invariantly, so paths differing only in letter case give the same digest. Throws
 /// FormatException for a non-local path, a bad key or a path that does not normalise.
 /// </summary>
 private static string Digest(string path,string key){
  if(!Rules.IsLocalExe(path)||!Hex(key))throw new FormatException();
  string target=SteamText.NormalizeLocalPath(path);
  if(target==null)throw new FormatException();
  byte[] k=Enumerable.Range(0,32).Select(i=>Convert.ToByte(key.Substring(i*2,2),16)).ToArray();
  using(var h=new System.Security.Cryptography.HMACSHA256(k))return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(target.ToUpperInvariant()))).Replace("-","");
 }
 public void Bind(string path,GameKind game,GameSymptom symptom){
  // Binding happens once. Records added while unbound were checked only against the full step
  // list, so any outside the chosen game and symptom catalogue make Bind fail before any state
  // changes.
  if(Bound||!GameProfile.Accepts(path,game)||!Enum.IsDefined(typeof(GameSymptom),symptom)||Records.Any(x=>!GameProfile.Catalog(game,symptom).Any(s=>s.Id==x.ActionId)))throw new FormatException();
  byte[] b=new byte[32];
  // With a random salt, binding the same path twice gives different binding values; only Matches
  // with this journal's salt can confirm a path.
  using(var rng=System.Security.Cryptography.RandomNumberGenerator.Create())rng.GetBytes(b);
  salt=BitConverter.ToString(b).Replace("-","");
  binding=Digest(path,salt);Game=game;Symptom=symptom;
 }
 public bool Matches(string path,GameKind game,GameSymptom symptom){
  if(!Bound||Game!=game||Symptom!=symptom||!GameProfile.Accepts(path,game))return false;
  // Digest throws on a rejected path or key, so the catch turns that into a non-match.
  try{return binding==Digest(path,salt);}catch{return false;}
 }
 public ActionRecord Latest(string id){return Records.LastOrDefault(x=>x.ActionId==id);}
 public void Record(string id,StepState state,ActionOutcome outcome,Snapshot before=null,Snapshot after=null){
  // && binds tighter than ||, so the catalogue check runs only when bound; an unbound journal only
  // requires the id to exist in GameProfile.AllSteps.
  if(Bound&&!GameProfile.Catalog(Game,Symptom).Any(x=>x.Id==id)||!KnownAction(id)||!ValidEnum(state)||!ValidEnum(outcome)||!Consistent(state,outcome))throw new FormatException();
  var record=new ActionRecord{ActionId=id,State=state,Outcome=outcome};
  // A comparison needs both snapshots from the same non-empty target session, game and symptom,
  // from different attempts, with the first ending strictly before the second starts.
  // CaptureWorkflow keeps AttemptId on a refresh, so a capture and its own refresh never qualify;
  // a retest gets a new id.
  if(before!=null&&after!=null&&before.TargetSession!=Guid.Empty&&before.TargetSession==after.TargetSession&&before.Game==after.Game&&before.Symptom==after.Symptom&&before.AttemptId!=after.AttemptId&&before.EndUtc<after.StartUtc){
   record.SameSessionComparison=true;record.SteamBefore=SteamEvidence.Observation(before.Steam);record.SteamAfter=SteamEvidence.Observation(after.Steam);
   // Admin change is Unknown unless both compatibility reads completed.
   record.AdminChange=before.Wilds.CompatibilityStatus==ReadStatus.Complete&&after.Wilds.CompatibilityStatus==ReadStatus.Complete?(before.Wilds.GameAdminFlag==after.Wilds.GameAdminFlag?ObservedChange.Same:ObservedChange.Changed):ObservedChange.Unknown;
   // Unknown unless both GPU reads completed with the same non-zero count and every driver version
   // parses as numeric. Otherwise sorted vendor:version lists are compared, so GPU order does not
   // matter: before [B:2, A:1] and after [A:1, B:2] both join to "A:1;B:2" and give Same.
   record.DriverChange=before.Hardware.GpuStatus!=ReadStatus.Complete||after.Hardware.GpuStatus!=ReadStatus.Complete||before.Hardware.Gpus.Count!=after.Hardware.Gpus.Count||before.Hardware.Gpus.Count<=0||
    !before.Hardware.Gpus.All(x=>Rules.NumericVersionValue(x.DriverVersion)!=null)||!after.Hardware.Gpus.All(x=>Rules.NumericVersionValue(x.DriverVersion)!=null)?ObservedChange.Unknown:(string.Join(";",before.Hardware.Gpus.Select(x=>x.Vendor+":"+x.DriverVersion).OrderBy(x=>x))==string.Join(";",after.Hardware.Gpus.Select(x=>x.Vendor+":"+x.DriverVersion).OrderBy(x=>x))?ObservedChange.Same:ObservedChange.Changed);
  }
  // Past MaxRecords the oldest entry is dropped, so the 65th record evicts the first.
  Records.Add(record);if(Records.Count>MaxRecords)Records.RemoveAt(0);
  // Renumbering after a trim shifts every remaining entry down by one, so Sequence is a position,
  // not a stable id.
  for(int i=0;i<Records.Count;i++)Records[i].Sequence=i+1;
 }
 /// <summary>
 /// Unrecorded and Unknown fit any state, NotTried fits any state but Tried, and every other
 /// outcome requires Tried; for example Improved with an untried state is rejected.
 /// </summary>
 public static bool Consistent(StepState state,ActionOutcome result){
  switch(result){
   case ActionOutcome.Unrecorded:case ActionOutcome.Unknown:return true;
   case ActionOutcome.NotTried:return state!=StepState.Tried;
  }
  return state==StepState.Tried;
 }
 public static bool KnownAction(string id){return GameProfile.AllSteps.Any(x=>x.Id==id);}
 private static bool ValidEnum<T>(T value){return Enum.IsDefined(typeof(T),value);}
 public static string OutcomeText(ActionOutcome result){
  switch(result){case ActionOutcome.Resolved:return L.T("ActionHistory.002");case ActionOutcome.Improved:return L.T("ActionHistory.003");case ActionOutcome.Unchanged:return L.T("ActionHistory.004");case ActionOutcome.Worse:return L.T("ActionHistory.005");case ActionOutcome.NotTried:return L.T("ActionHistory.006");case ActionOutcome.Unknown:return L.T("ActionHistory.007");default:return L.T("ActionHistory.008");}
 }
 /// <summary>
 /// Any trial value without a case, such as NotTested, becomes Unrecorded.
 /// </summary>
 public static ActionOutcome FromTrial(TrialOutcome trial){switch(trial){case TrialOutcome.Unsure:return ActionOutcome.Unknown;case TrialOutcome.Worse:return ActionOutcome.Worse;case TrialOutcome.Same:return ActionOutcome.Unchanged;case TrialOutcome.Better:return ActionOutcome.Improved;default:return ActionOutcome.Unrecorded;}}
 /// <summary>
 /// Values other than the three named ones fall through to a fourth text.
 /// </summary>
 private static string ChangeText(ObservedChange c){return c==ObservedChange.Changed?L.T("ActionHistory.009"):c==ObservedChange.Same?L.T("ActionHistory.010"):c==ObservedChange.Unknown?L.T("ActionHistory.011"):L.T("ActionHistory.012");}
 public string Summary(){
  var sb=new System.Text.StringBuilder(L.T("ActionHistory.013"));
  if(Bound)sb.AppendLine(L.T("ActionHistory.014")+GameProfile.Name(Game)+" / "+GameProfile.SymptomText(Symptom)+L.T("ActionHistory.015"));
  sb.AppendLine(Restored?L.T("ActionHistory.016"):L.T("ActionHistory.017"));
  if(Records.Count==0)sb.AppendLine(L.T("ActionHistory.018"));
  // Records whose action id is not among all steps are skipped, so printed sequence numbers can
  // have gaps.
  foreach(var r in Records){var step=GameProfile.AllSteps.FirstOrDefault(x=>x.Id==r.ActionId);if(step==null)continue;
   sb.AppendLine(r.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)+". "+step.Title+" / "+Rules.StateText(r.State)+" / "+OutcomeText(r.Outcome));
   if(r.SameSessionComparison)sb.AppendLine(L.T("ActionHistory.019")+SteamEvidence.ObservationText(r.SteamBefore)+" → "+SteamEvidence.ObservationText(r.SteamAfter)+L.T("ActionHistory.020")+ChangeText(r.DriverChange)+L.T("ActionHistory.021")+ChangeText(r.AdminChange));
  }
  sb.AppendLine(L.T("ActionHistory.022"));
  return sb.ToString();
 }
 public byte[] Encode(){
  // Encoding requires a binding, and the salt and binding must still be 64 uppercase hex digits.
  if(!Bound||!Hex(salt)||!Hex(binding))throw new FormatException();
  var root=new System.Xml.Linq.XElement("welvinix-history",new System.Xml.Linq.XAttribute("schema","2"),new System.Xml.Linq.XAttribute("game",Game==GameKind.Wilds?WildsProfile.AppId:"general"),new System.Xml.Linq.XAttribute("symptom",((int)Symptom).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("salt",salt),new System.Xml.Linq.XAttribute("binding",binding));
  // Every record is validated again; one bad record aborts the whole encode. Enum values are
  // written as invariant integers for EnumValue to read back.
  foreach(var r in Records){if(!GameProfile.Catalog(Game,Symptom).Any(x=>x.Id==r.ActionId)||!KnownAction(r.ActionId)||!Consistent(r.State,r.Outcome)||!ValidEnum(r.State)||!ValidEnum(r.Outcome)||!ValidEnum(r.SteamBefore)||!ValidEnum(r.SteamAfter)||!ValidEnum(r.DriverChange)||!ValidEnum(r.AdminChange))throw new FormatException();root.Add(new System.Xml.Linq.XElement("record",new System.Xml.Linq.XAttribute("n",r.Sequence),new System.Xml.Linq.XAttribute("action",r.ActionId),new System.Xml.Linq.XAttribute("state",((int)r.State).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("outcome",((int)r.Outcome).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("steam-before",((int)r.SteamBefore).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("steam-after",((int)r.SteamAfter).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("driver",((int)r.DriverChange).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("admin",((int)r.AdminChange).ToString(System.Globalization.CultureInfo.InvariantCulture)),new System.Xml.Linq.XAttribute("compared",r.SameSessionComparison?"1":"0")));}
  // The strict UTF-8 encoder writes no byte-order mark and throws on invalid surrogates.
  var bytes=new System.Text.UTF8Encoding(false,true).GetBytes(root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
  // The size limit is checked on the finished bytes, so a journal within MaxRecords can still fail
  // if its text is too long.
  if(bytes.Length>MaxBytes||Records.Count>MaxRecords)throw new FormatException();return bytes;
 }
 private static T EnumValue<T>(System.Xml.Linq.XElement e,string name){
  string raw=(string)e.Attribute(name);int n;
  // Only one digit with no sign or spaces is accepted, so only enum values 0 to 9 can be read, and
  // the number must be a defined member.
  if(raw==null||raw.Length!=1||!int.TryParse(raw,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out n)||!Enum.IsDefined(typeof(T),n))throw new FormatException();
  return (T)Enum.ToObject(typeof(T),n);
 }
 public static ActionJournal Decode(byte[] bytes){
  if(bytes==null||bytes.Length>MaxBytes)throw new FormatException();
  // DTDs are prohibited, no resolver is used and the character count is capped at MaxBytes.
  var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxBytes};
  System.Xml.Linq.XDocument doc;
  // Any decoding or parse failure, including invalid UTF-8, is reported as FormatException.
  try{using(var text=new System.IO.StringReader(new System.Text.UTF8Encoding(false,true).GetString(bytes)))using(var r=System.Xml.XmlReader.Create(text,settings))doc=System.Xml.Linq.XDocument.Load(r);}catch{throw new FormatException();}
  // Top-level comments or processing instructions make the document invalid.
  var e=doc.Root;if(doc.Nodes().Any(n=>!(n is System.Xml.Linq.XElement)))throw new FormatException();
  // The root must carry exactly five attributes, schema 2, a known game marker and well-formed hex
  // salt and binding, and contain only elements.
  if(e==null||e.Name!="welvinix-history"||e.Attributes().Count()!=5||(string)e.Attribute("schema")!="2"||new[]{WildsProfile.AppId,"general"}.Contains((string)e.Attribute("game"))==false||!Hex((string)e.Attribute("salt"))||!Hex((string)e.Attribute("binding"))||e.Nodes().Any(n=>!(n is System.Xml.Linq.XElement)))throw new FormatException();
  // Salt and binding are restored directly rather than through Bind, so the journal is Bound and
  // Matches can test a path against the saved binding.
  var journal=new ActionJournal{
   Restored=true,Game=(string)e.Attribute("game")==WildsProfile.AppId?GameKind.Wilds:GameKind.General,
   Symptom=EnumValue<GameSymptom>(e,"symptom"),
   salt=(string)e.Attribute("salt"),binding=(string)e.Attribute("binding")};
  int sequence=0;
  foreach(var x in e.Elements()){
   // Each record must be an empty record element with nine attributes; XML forbids duplicate
   // attribute names, so nine names from the expected set means exactly that set.
   if(++sequence>MaxRecords||x.Name!="record"||x.Nodes().Any()||x.Value!=""||x.Attributes().Count()!=9)throw new FormatException();
   var expected=new[]{"n","action","state","outcome","steam-before","steam-after","driver","admin","compared"};if(x.Attributes().Any(a=>!expected.Contains(a.Name.ToString())))throw new FormatException();
   // n must equal the 1-based position as plain text, so gaps, reordering or a form like "01" are
   // rejected.
   if((string)x.Attribute("n")!=sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)||!KnownAction((string)x.Attribute("action")))throw new FormatException();
   string comparedRaw=(string)x.Attribute("compared");if(comparedRaw!="0"&&comparedRaw!="1")throw new FormatException();
   var r=new ActionRecord{Sequence=sequence,ActionId=(string)x.Attribute("action"),State=EnumValue<StepState>(x,"state"),Outcome=EnumValue<ActionOutcome>(x,"outcome"),SteamBefore=EnumValue<SteamObservation>(x,"steam-before"),SteamAfter=EnumValue<SteamObservation>(x,"steam-after"),DriverChange=EnumValue<ObservedChange>(x,"driver"),AdminChange=EnumValue<ObservedChange>(x,"admin"),SameSessionComparison=comparedRaw=="1"};
   if(!GameProfile.Catalog(journal.Game,journal.Symptom).Any(c=>c.Id==r.ActionId)||!Consistent(r.State,r.Outcome))throw new FormatException();
   // A record without a comparison must hold default values in all four comparison fields, as
   // Record leaves them on a new entry.
   if(!r.SameSessionComparison&&(r.SteamBefore!=default(SteamObservation)||r.SteamAfter!=default(SteamObservation)||r.DriverChange!=default(ObservedChange)||r.AdminChange!=default(ObservedChange)))throw new FormatException();
   // Records are added directly, bypassing Record, so no trimming or renumbering happens here.
   journal.Records.Add(r);
  }
  return journal;
 }
}
}
