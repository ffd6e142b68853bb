using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI
{
public partial class MainWindow:Window{
 internal Window BuildDictationHelp()
 {
  // dlg is still null while the buttons are built and is only set at the end, so every handler
  // reaches it through dlg?.Close(). The handlers run after the dialog exists.
  var sp=Ui.Column(10);Window dlg=null;
  // The Windows page appears only where voice typing exists and the phone rules are off. Every
  // other case gets the plain text from DictationWords.
  if(Platform.WindowsVoiceTyping.IsAvailable&&!StorePurchase.PhoneRules)
  {
   var online=Platform.WindowsVoiceTyping.OnlineSpeechOn();
   sp.Children.Add(MessageText(L.T("TorsaLio has no speech engine of its own and sends nothing anywhere. Dictation is Windows' own, and Windows offers two ways; with either, click in the page first, then speak, and the words land at the caret."),false));
   sp.Children.Add(MessageText(L.T("Voice typing (Win+H)"),true));
   sp.Children.Add(MessageText(L.T("A small bar with a microphone. It needs Windows' online speech recognition switched on; what you say is then sent by Windows to Microsoft to be recognised. Press Win+H again, or close the bar, to stop."),false));
   // online is a three-way answer: true, false, or null when the setting could not be read. Each
   // answer gets its own sentence.
   sp.Children.Add(MessageText(online==true?L.T("On this computer online speech recognition is switched on."):
    online==false?L.T("On this computer online speech recognition is switched OFF, so Win+H opens nothing until it is switched on."):
    L.T("TorsaLio could not read whether online speech recognition is switched on."),false));
   var v=Ui.Row(8);
   v.Children.Add(Ui.Button(L.T("Open Speech Settings"),()=>{if(!Platform.WindowsVoiceTyping.OpenSettings("privacy-speech"))SetMessage(L.T("Windows would not open its Settings."));}));
   // The dialog closes and the page takes focus before voice typing opens, so the spoken words
   // land at the caret and not in this window.
   v.Children.Add(Ui.Button(L.T("Press Win+H Now"),()=>{dlg?.Close();View.Focus();Platform.WindowsVoiceTyping.Open();}));
   sp.Children.Add(v);
   sp.Children.Add(MessageText(L.T("Voice Access"),true));
   sp.Children.Add(MessageText(L.T("A bar across the top of the screen that types what you say and also obeys spoken commands. It is switched on in Windows' Accessibility settings, under Speech, and works in TorsaLio as in any program."),false));
   var va=Ui.Row(8);
   va.Children.Add(Ui.Button(L.T("Start Voice Access"),()=>{
    if(Platform.WindowsVoiceTyping.StartVoiceAccess()){dlg?.Close();View.Focus();SetMessage(L.T("Voice Access is starting: when its bar across the top of the screen is listening, click in the page and speak."));}
    else SetMessage(L.T("This Windows has no Voice Access that TorsaLio could start; its settings are under Accessibility, Speech."));}));
   va.Children.Add(Ui.Button(L.T("Open Voice Access Settings"),()=>{if(!Platform.WindowsVoiceTyping.OpenSettings("easeofaccess-speechrecognition"))SetMessage(L.T("Windows would not open its Settings."));}));
   sp.Children.Add(va);
   sp.Children.Add(Ui.Buttons(Ui.Button(L.T("Close"),()=>dlg?.Close(),true)));
  }
  else
  {
   // Phone and tablet get the keyboard's microphone key; the desktop gets a single paragraph.
   foreach(var w in DictationWords(StorePurchase.PhoneRules))sp.Children.Add(MessageText(w,false));
   sp.Children.Add(Ui.Buttons(Ui.Button(L.T("Close"),()=>dlg?.Close(),true)));
  }
  dlg=Ui.Dialog(L.T("Dictation"),580,sp);
  return dlg;
 }
 /// What the dictation window says where Windows' voice typing cannot be opened:
 /// on the phone and tablet, the keyboard's microphone key; on the desktop, the
 /// system's own dictation tool.
 internal static string[] DictationWords(bool phoneOrTablet)=>phoneOrTablet?
  new[]{L.T("TorsaLio has no speech engine of its own and sends nothing anywhere: dictation is your device's own, through its keyboard."),
   L.T("Tap the page so that the keyboard rises, press the microphone key on the keyboard, and speak: your words land at the caret as typing does."),
   L.T("If the keyboard shows no microphone key, dictation is switched off in the device's keyboard settings, or the keyboard in use has none. Whether your voice is turned into words on the device itself or by its maker's service is the device's own setting; TorsaLio takes no part in it.")}:
  new[]{L.T("TorsaLio has no speech engine of its own and sends nothing anywhere: dictation is the operating system's. This system has no voice typing that TorsaLio can open. If your desktop has a dictation tool of its own, start it, click in the page, and speak: its words land at the caret as typing does.")};

 // A message in the font bar, shown without its action button.
 void ShowNotice(string message){try{
  var bar=this.FindControl<Border>("FontBar");var t=this.FindControl<TextBlock>("FontBarText");
  // If the bar's controls are not found the notice is dropped, and any failure is swallowed.
  if(bar==null||t==null)return;
  t.Text=message;bar.IsVisible=true;
  var act=this.FindControl<Button>("FontBarAction");if(act!=null)act.IsVisible=false;
 }catch{}}

 // Moves to the next tracked change or comment and marks it.
 void NextChange()
 {
  if(View.Editor.GoToNextRevision(true))
  {
   View.EnsureCaretVisible();View.InvalidateVisual();
   View.Focus();SyncPaneToCaret();
   SetMessage(L.T("Right-click the marked words to accept or reject this one, or Alt+N for the next."));
   NoteMarkChange();
  }
  else
   SetMessage(L.T("No tracked changes or comments in this document."));
 }

 // A change may be the break itself (a new or deleted paragraph end): then the
 // marked place is down at the end of those words, where no words are, so nothing
 // else says where to look or that accepting it joins the two paragraphs.
 void NoteMarkChange()
 {
  var e=View.Editor;var pos=e.Selection.Start;
  // Only a bare caret in the body's own paragraphs is explained. With a selection, or inside a
  // cell or band, pos does not index doc.Paragraphs.
  if(!e.Selection.IsEmpty||e.Cell!=null||e.Band!=null||pos.Paragraph>=e.Document.Paragraphs.Count)return;
  var w=e.Document.Paragraphs[pos.Paragraph];
  // The note applies only when the paragraph's break is a tracked change and the caret sits at or
  // past its last character.
  if(w.MarkRevision==RevisionKind.None||pos.Offset<w.Length)return;
  SetMessage(w.MarkRevision==RevisionKind.Deleted?
   L.T("This change is a deleted paragraph break: this paragraph joins the next. The coloured ¶ at its end is the change — right-click there to accept or reject it."):
   L.T("This change is a new paragraph break. The coloured ¶ at the end of the line is the change — right-click there to accept or reject it."));
 }

 // Selects and scrolls to the pane's row for the change or comment at the caret.
 void SyncPaneToCaret()
 {
  if(!CommentsPaneOn)return;
  var box=this.FindControl<ListBox>("CommentList");if(box==null)return;
  var pos=View.Editor.Selection.Start;var ids=View.Editor.CommentsAtCaret();
  ListBoxItem pick=null;
  foreach(var o in box.Items)
  {
   if(o is not ListBoxItem l)continue;
   // Rows are in pane order with changes first, so a change exactly at the caret wins over a
   // comment covering it.
   if(l.Tag is Document.RevisionEntry rr&&rr.Paragraph==pos.Paragraph&&rr.Offset==pos.Offset){pick=l;break;}
   if(l.Tag is int id&&ids.Contains(id)){pick=l;break;}
  }
  if(pick==null)return;
  // While the flag is set, JumpToComment ignores the selection change, so picking the row here
  // does not move the caret again.
  _syncingComments=true;box.SelectedItem=pick;box.ScrollIntoView(pick);_syncingComments=false;
 }

 // The shortcut: a note on the lit words or, with none, on the word at the caret.
 async Task NewCommentAsync()
 {
  var where=View.Editor.Selection.IsEmpty?L.T("the word at the caret"):L.T("the selected text");
  var text=await InputDialog.Show(this,L.T("New comment"),L.T("A note on {0}, signed {1}:",where,View.Editor.Author),"");
  if(string.IsNullOrWhiteSpace(text))return;
  if(View.Editor.AddComment(text.Trim())==null){SetMessage(L.T("Put the caret in a word, or select the text the note is about."));return;}
  // byUser is false, so this showing lasts only for this time and the preference is untouched.
  if(!CommentsPaneOn)ShowCommentsPane(true,false);
  View.Relayout();RefreshComments();UpdateStatus();SetMessage(L.T("Comment added."));
 }

 // The shortcut: put the caret's comment back in the text box to change it or, when
 // the field is left empty and the comment has no replies, to delete it.
 async Task EditCommentAsync()
 {
  var ids=View.Editor.CommentsAtCaret();
  var doc=View.Editor.Document;
  // When comments overlap at the caret, only the first one listed is edited.
  var cmt=ids.Count>0?doc.Comments.FirstOrDefault(x=>x.Id==ids[0]):null;
  if(cmt==null){SetMessage(L.T("The caret is not on a comment."));return;}
  var text=await InputDialog.Show(this,L.T("Comment"),cmt.Author+":",cmt.Text);
  // null means the dialog was cancelled. An empty string is an answer and is handled below.
  if(text==null)return;
  // An emptied comment that has replies is not deleted here. It falls through and keeps the empty
  // text.
  if(text.Trim().Length==0&&!doc.Comments.Any(x=>x.ParentId==cmt.Id))
  {
   // An emptied comment without replies is thrown away.
   View.Editor.DeleteComment(cmt.Id);View.Relayout();RefreshComments();UpdateStatus();
   SetMessage(L.T("The emptied comment was deleted (Ctrl+Z brings it back)."));return;
  }
  View.Editor.SetCommentText(cmt.Id,text.Trim());
  RefreshComments();SetMessage(L.T("Comment changed (Ctrl+Z takes it back)."));
 }

 // One step back or on.
 void UndoRedo(bool undo)
 {
  if(undo)View.Editor.Undo();else View.Editor.Redo();
  // Undo or redo may add or remove comments and changes, so the pane, review buttons and status
  // are rebuilt after every step.
  SetMessage("");RefreshComments();SyncReviewButtons();UpdateStatus();
 }

 // A comment owns a tinted stretch of text, so while it is open the document cannot be
 // read undisturbed. Done says the comment has been dealt with: the words keep it as
 // their note, but stop under tint, and the caret may pass over them.
 void ToggleCommentDone(int id)
 {
  var c=View.Editor.Document.Comments.FirstOrDefault(x=>x.Id==id);
  if(c==null){SetMessage(L.T("The caret is not on a comment."));return;}
  View.Editor.SetCommentDone(id,!c.Done);
  View.Relayout();RefreshComments();UpdateStatus();
  SetMessage(c.Done?L.T("Comment marked done — its words lose their tint (Ctrl+Z takes it back)."):
   L.T("Comment reopened — its words are tinted again."));
 }

 // The words the caret's comment covers are plain text again; only Undo brings the
 // comment itself back.
 void DeleteCommentAtCaret()
 {
  var ids=View.Editor.CommentsAtCaret();
  if(ids.Count==0){SetMessage(L.T("The caret is not on a comment."));return;}
  View.Editor.DeleteComment(ids[0]);
  View.Relayout();RefreshComments();UpdateStatus();
  SetMessage(L.T("Comment deleted."));
 }

 /// The comments pane is shown on demand; the user's choice is kept in the preferences,
 /// so the next document shows it too — but adding a comment shows the pane only for
 /// that time.
 bool CommentsPaneOn=>_prefs.ShowComments||_paneAuto;
 void ShowCommentsPane(bool on,bool byUser)
 {
  // Only a user's choice is saved and clears the temporary showing. Otherwise, hiding clears only
  // the temporary flag, so a saved preference keeps the pane open.
  if(byUser){_prefs.ShowComments=on;_prefs.Save();_paneAuto=false;}else _paneAuto=on;
  if(_commentsItem!=null)_commentsItem.IsChecked=CommentsPaneOn;
  // While ChromeAway is set, the pane stays hidden whatever the preference says.
  this.FindControl<Border>("CommentPane")!.IsVisible=CommentsPaneOn&&!ChromeAway;
  if(CommentsPaneOn)RefreshComments();
 }
 void ToggleComments(){ShowCommentsPane(!CommentsPaneOn,true);View.Focus();}

 /// Rebuild the comment list: Track Changes entries (signed, coloured like the
 /// margin), then comments. Each row is tagged: int for a comment, RevisionEntry
 /// for a tracked change — either jumps the caret to the mark in the text.
 /// A reply is indented under its parent.
 void RefreshComments()
 {
  if(!CommentsPaneOn)return;
  var box=this.FindControl<ListBox>("CommentList");var doc=View.Editor.Document;
  var anchors=doc.CommentAnchorText(60);
  // Clearing and refilling the list changes its selection. The flag keeps JumpToComment from
  // acting on that.
  _syncingComments=true;box!.Items.Clear();
  var revs=doc.RevisionsInOrder(60);
  if(revs.Count>0)
  {
   // Header rows are disabled and carry no Tag, so they can neither be picked nor jumped to.
   box.Items.Add(new ListBoxItem{Content=new TextBlock{Text=L.T("Changes ({0})",revs.Count),FontWeight=FontWeight.Bold,
    FontSize=11,Opacity=0.8},IsEnabled=false,Padding=new Avalonia.Thickness(8,6,8,2)});
   foreach(var r in revs)
   {
    var p=new StackPanel{Spacing=1,Margin=new Avalonia.Thickness(0,2,0,4)};
    // A change may have no author. The empty name still gets a colour, the same one the margin
    // uses for that author.
    var c=Paginator.RevisionColor(r.Author??"");
    p.Children.Add(new TextBlock{Text=(r.Kind==RevisionKind.Inserted?L.T("Inserted"):
     r.Kind==RevisionKind.Formatted?L.T("Formatted"):L.T("Deleted"))+
     (string.IsNullOrWhiteSpace(r.Author)?"":"  ·  "+r.Author)+(r.Where.Length>0?"  ·  "+r.Where:""),
     FontWeight=FontWeight.SemiBold,FontSize=11,Foreground=new SolidColorBrush(Color.FromRgb(c.R,c.G,c.B))});
    // A paragraph mark is shown in italics without quotes and is never struck through.
    p.Children.Add(new TextBlock{Text=r.IsParagraphMark?r.Text:"“"+r.Text+"”",FontSize=12,
     TextWrapping=TextWrapping.Wrap,FontStyle=r.IsParagraphMark?FontStyle.Italic:FontStyle.Normal,
     TextDecorations=r.Kind==RevisionKind.Deleted&&!r.IsParagraphMark?TextDecorations.Strikethrough:null});
    box.Items.Add(new ListBoxItem{Content=p,Tag=r,Padding=new Avalonia.Thickness(8,4,8,4)});
   }
  }
  if(doc.Comments.Count>0)
   box.Items.Add(new ListBoxItem{Content=new TextBlock{Text=L.T("Comments ({0})",doc.Comments.Count),FontWeight=FontWeight.Bold,
    FontSize=11,Opacity=0.8},IsEnabled=false,Padding=new Avalonia.Thickness(8,6,8,2)});
  foreach(var c in doc.CommentsInThreadOrder())
  {
   var p=new StackPanel{Spacing=1,Margin=new Avalonia.Thickness(c.ParentId==null?0:18,2,0,6),
    Opacity=c.Done?0.55:1};
   p.Children.Add(new TextBlock{
    Text=(c.Done?"✓ "+L.T("Done")+"  ·  ":c.ParentId!=null?"↳ "+L.T("Reply")+"  ·  ":"")+
     c.Author+(c.Date is {} d?"  ·  "+d.ToString("d MMM, HH:mm",L.Culture):""),
    FontWeight=FontWeight.SemiBold,FontSize=11,
    Foreground=new SolidColorBrush(Color.FromRgb(Paginator.RevisionColor(c.Author).R,
     Paginator.RevisionColor(c.Author).G,Paginator.RevisionColor(c.Author).B))});
   if(anchors.TryGetValue(c.Id,out var a)&&a.Length>0)
    p.Children.Add(new TextBlock{Text="“"+a+"”",FontStyle=FontStyle.Italic,Opacity=0.75,FontSize=11,
     TextWrapping=TextWrapping.Wrap});
   p.Children.Add(new TextBlock{Text=c.Text,TextWrapping=TextWrapping.Wrap,FontSize=12});
   box.Items.Add(new ListBoxItem{Content=p,Tag=c.Id,Padding=new Avalonia.Thickness(8,4,8,4)});
  }
  // The empty-pane text shows only when there are neither comments nor changes.
  this.FindControl<TextBlock>("CommentEmpty")!.IsVisible=doc.Comments.Count==0&&revs.Count==0;
  _syncingComments=false;
 }
 void JumpToComment()
 {
  if(_syncingComments)return;
  var box=this.FindControl<ListBox>("CommentList");
  if(box!.SelectedItem is not ListBoxItem{} sel)return;
  // If the comment's range cannot be selected, the int tag fails the revision test below, so
  // nothing moves.
  if(sel.Tag is int id&&View.Editor.SelectCommentRange(id)){View.EnsureCaretVisible();View.InvalidateVisual();View.Focus();return;}
  if(sel.Tag is Document.RevisionEntry rev)
  {
   // A tracked change sits in the body: put the caret at its first words, selected,
   // so Enter or Delete right there accepts or rejects it just as a right-click does.
   var list=rev.Context.Cell?.Paragraphs??rev.Context.Band??View.Editor.Document.Paragraphs;
   // The row can outlive its paragraph. An index past the end jumps nowhere.
   if(rev.Paragraph>=list.Count)return;
   var para=list[rev.Paragraph];
   // Offsets are clamped to the paragraph. For example, Offset 12 and Length 8 in a 15-character
   // paragraph selects 12 to 15.
   View.Editor.SetCaret(rev.Context,new DocPosition(rev.Paragraph,System.Math.Min(rev.Offset,para.Length)));
   // A paragraph mark gets a caret and no selection, because NoteMarkChange below stays silent
   // when the selection is not empty.
   if(!rev.IsParagraphMark)
    View.Editor.ExtendTo(rev.Context,new DocPosition(rev.Paragraph,System.Math.Min(rev.Offset+rev.Length,para.Length)));
   View.EnsureCaretVisible();View.InvalidateVisual();View.Focus();
   SetMessage(L.T("Right-click the marked words to accept or reject this one, or Alt+N for the next."));
   NoteMarkChange();
  }
 }

 /// Shows or hides the navigator side panel; the choice is kept in the preferences.
 void ToggleNavigator()
 {
  _prefs.ShowNavigator=!_prefs.ShowNavigator;_prefs.Save();
  _navItem.IsChecked=_prefs.ShowNavigator;
  this.FindControl<Border>("NavPane")!.IsVisible=_prefs.ShowNavigator&&!ChromeAway;
  if(_prefs.ShowNavigator)RefreshNavigator();
  View.Focus();
 }

 /// Shows or hides the rulers; the choice is kept in the preferences.
 void ToggleRuler()
 {
  _prefs.ShowRuler=!_prefs.ShowRuler;_prefs.Save();
  _rulerItem.IsChecked=_prefs.ShowRuler;
  ShowRulers(_prefs.ShowRuler&&!ChromeAway);View.Focus();
 }
 /// The two rulers and the square corner between them, shown or hidden together.
 void ShowRulers(bool on)
 {
  this.FindControl<RulerView>("Ruler")!.IsVisible=on;
  this.FindControl<VerticalRulerView>("VRuler")!.IsVisible=on;
  this.FindControl<Border>("RulerCorner")!.IsVisible=on;
 }
}
}
