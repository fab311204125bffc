/*
 * Shows one ranking entry's character profile in a WebView2 page whose HTML is served from memory,
 * and exchanges text messages with that page. Start runs once on load: it builds the browser
 * environment, locks down settings and navigation, and answers the page request with Document's
 * markup. When its scripts finish loading, the page posts "initialized", and ShowPlayer then
 * pushes the current entry. SelectPlayer swaps the entry and pushes it again. A "ready:" reply
 * that carries the latest selection number sets Ready. RetainOnClose turns closing into hiding,
 * and Closed disposes the browser.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Obronex.Meter;

internal sealed class RankingProfileWindow : Window
{
	private const string Page = "https://obronex.example/aionlive-profile-view";
	private readonly WebView2 browser = new();
	private HomeRankingsView.Entry entry;
	/// <summary>
	/// The value is cloned so it no longer depends on the caller's JSON document, which may be
	/// disposed later.
	/// </summary>
	private readonly JsonElement? memberInformation;
	private bool closed, initialized, started;
	/// <summary>
	/// Incremented on each push. Ready is set only by a "ready:" reply carrying the latest value,
	/// so a late reply for an earlier player is ignored. For example, two quick selections send 1
	/// then 2, and a "ready:1" arriving afterwards matches nothing.
	/// </summary>
	private int selection;
	internal bool RetainOnClose { get; set; }
	internal bool Ready { get; private set; }
	internal int ProfileReadCount { get; private set; }
	internal string CharacterKey => entry.Shard + ":" + entry.ServerId + ":" + entry.CharacterId;
	internal RankingProfileWindow(HomeRankingsView.Entry entry, JsonElement? memberInformation = null)
	{
		this.entry = entry;
		this.memberInformation = memberInformation?.Clone();
		Title = "AionLive · " + entry.Name;
		Width = 1060;
		Height = 790;
		MinWidth = 680;
		MinHeight = 500;
		Topmost = true;
		Background = OverlayUi.Color("#101723");
		Content = browser;
		// With RetainOnClose set, closing only hides the window, so the page stays loaded for
		// reuse. DisposeProfile clears the flag first so its Close really closes.
		Closing += (_, e) => { if (RetainOnClose) { e.Cancel = true; Hide(); } };
		Closed += (_, _) => { closed = true; browser.Dispose(); };
		// Start's own started flag also blocks a second run if Loaded fires again.
		Loaded += async (_, _) => { if (!initialized && browser.CoreWebView2 == null) await Start(); };
	}
	internal void DisposeProfile()
	{
		RetainOnClose = false;
		Close();
	}
	internal void SelectPlayer(HomeRankingsView.Entry selected)
	{
		entry = selected;
		Title = "AionLive · " + entry.Name;
		Ready = false;
		// Before the page is initialized the entry is only stored; the "initialized" message shows
		// it later.
		if (initialized) _ = ShowPlayer();
	}
	private async Task ShowPlayer()
	{
		if (closed || !initialized) return;
		// The entry goes in as a JSON literal, so quotes in a name cannot break the script. Errors
		// are swallowed only if the window closed meanwhile.
		try { await browser.CoreWebView2.ExecuteScriptAsync("window.showProfile(" + Payload(entry) + "," + ++selection + ")"); }
		catch (Exception) when (closed) { }
	}
	private static string Payload(HomeRankingsView.Entry entry) =>
		JsonSerializer.Serialize(new { name = entry.Name, shard = entry.Shard, serverId = entry.ServerId, characterId = entry.CharacterId });
	private async Task Start()
	{
		if (started) return;
		started = true;
		try
		{
			var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Regions.Root, "PublicProfilesBrowser"));
			// Each await can outlast the window, so closed is rechecked after it to avoid touching
			// a disposed control.
			if (closed) return;
			await browser.EnsureCoreWebView2Async(environment);
			if (closed) return;
			var web = browser.CoreWebView2;
			web.Settings.AreDevToolsEnabled = false;
			web.Settings.AreDefaultContextMenusEnabled = false;
			web.Settings.IsPasswordAutosaveEnabled = false;
			web.Settings.IsGeneralAutofillEnabled = false;
			web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
			web.NewWindowRequested += (_, e) => e.Handled = true;
			// Only the in-memory page may load; other navigations are cancelled, and new windows
			// are suppressed above.
			web.NavigationStarting += (_, e) => { if (e.Uri != Page) e.Cancel = true; };
			web.WebMessageReceived += (_, e) =>
			{
				// Messages from any other source are ignored.
				if (e.Source != Page || closed) return;
				var message = e.TryGetWebMessageAsString();
				if (message == "close") Close();
				else if (message == "initialized") { initialized = true; _ = ShowPlayer(); }
				else if (message == "ready:" + selection) Ready = true;
			};
			// The document filter lets the handler below answer the page request itself; the
			// second filter only lets it count character lookups.
			web.AddWebResourceRequestedFilter(Page, CoreWebView2WebResourceContext.Document);
			web.AddWebResourceRequestedFilter("https://obronex.example/api/games/aion2/rankings/character?*", CoreWebView2WebResourceContext.All);
			web.WebResourceRequested += (_, e) =>
			{
				if (e.Request.Uri.StartsWith("https://obronex.example/api/games/aion2/rankings/character?", StringComparison.Ordinal)) ProfileReadCount++;
				// The HTML is built from the entry current at request time, and no-store makes
				// every reload rebuild it.
				if (e.Request.Uri == Page)
					e.Response = environment.CreateWebResourceResponse(
						new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Document(entry, memberInformation))),
						200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
			};
			browser.Source = new Uri(Page);
		}
		catch (Exception ex)
		{
			if (closed) return;
			// On failure the browser is replaced by a text block showing the error message.
			browser.Dispose();
			Content = new TextBlock { Text = "Fiche indisponible : " + ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(24) };
		}
	}
	/// <summary>
	/// The member information is embedded as a JSON string of its raw text, or of "null", and the
	/// page parses it back. The module script exposes showProfile, posts "close" once the profile
	/// dialog leaves the body, and posts "initialized" last.
	/// </summary>
	internal static string Document(HomeRankingsView.Entry entry, JsonElement? memberInformation = null) => $$"""
		<!doctype html><html lang="fr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
		<link rel="stylesheet" href="/obronex.css"><link rel="stylesheet" href="/obronex-flat.css"><link rel="stylesheet" href="/aion-rankings.css"><link rel="stylesheet" href="/guild-refresh.css">
		<style>html,body{margin:0;min-height:100%;background:#101723;color:#eef2ff;font-family:system-ui}body{padding:8px}dialog.ranking-profile{width:calc(100% - 16px);max-width:none;max-height:calc(100dvh - 16px);margin:auto;box-sizing:border-box}.ranking-profile::backdrop{background:#101723}#status{padding:24px}button,[role=button],input[type=submit]{border-radius:4px!important;box-shadow:none!important;background-image:none!important}button:focus-visible{outline:1px solid #aebbff;outline-offset:2px}</style></head>
		<body class="orb-flat"><main id="profile"></main><p id="status">Chargement du personnage depuis Obronex…</p>
		<script type="module">
		try{const {createRankingProfile}=await import('/aion-ranking-profile.js');const root=document.querySelector('#profile');
		const memberInformation=JSON.parse({{JsonSerializer.Serialize(memberInformation?.GetRawText() ?? "null")}});
		const {appendMemberInformation}=await import('/guild-progress-ui.js');
		const profile=createRankingProfile(root,{information:memberInformation?content=>appendMemberInformation(content,memberInformation):null});window.addEventListener('pagehide',()=>profile.dispose(),{once:true});
		window.showProfile=async (entry,version)=>{await profile.open(entry,root);document.querySelector('#status')?.remove();window.chrome.webview.postMessage('ready:'+version);};
		new MutationObserver(()=>{if(!document.querySelector('.ranking-profile'))window.chrome.webview.postMessage('close');}).observe(document.body,{childList:true});
		window.chrome.webview.postMessage('initialized');}catch(error){document.querySelector('#status').textContent='Fiche indisponible. Réessaie dans un instant.';}
		</script></body></html>
		""";
	/// <summary>
	/// ExecuteScriptAsync returns results JSON-encoded, so the caller gets a string literal that
	/// wraps the name, the tab labels and the item count.
	/// </summary>
	internal Task<string> Inspect() => browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify({name:document.querySelector('.ranking-profile-name h2')?.textContent,tabs:[...document.querySelectorAll('[data-profile-tab]')].map(x=>x.textContent),items:document.querySelectorAll('[data-profile-item]').length})");
	internal Task<string> OpenFirstItem() => browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-profile-item]')?.click()");
	/// <summary>
	/// The script's boolean comes back as the text "true" or "false".
	/// </summary>
	internal async Task<bool> ItemDetailsReady() => await browser.CoreWebView2.ExecuteScriptAsync("Boolean(document.querySelector('.ranking-profile-item-heading h3'))") == "true";
	internal async Task Capture(string path)
	{
		using var image = File.Create(path);
		await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
	}
}
