using Microsoft.Playwright;

namespace GarteTo;

/// <summary>
/// Prueba OFFLINE OBLIGATORIA de los selectores (sin acceso a LorneRel): abre los DOMs reales
/// capturados y verifica que cada selector que usa la escritura de progreso existe.
/// Ejecutar con `--smoke` tras cualquier cambio de fixture o de selectores.
///
/// El fixture de «Progress» es la página 12 ("Examination Progress"), la página real del
/// smoke.html original: es la página que selectores.py usa. La página 09 ("Contract Progress")
/// no se usa (el original tampoco la listaba).
/// </summary>
public static class SmokeOffline
{
    public const string DirFixturesPorDefecto = @"C:\Solvirel_dodom\lornerel_simulacion";

    public static async Task<int> EjecutarAsync(RobotLogger log, string dirFixtures)
    {
        // new Uri() only takes a rooted path, so a relative folder is made full first.
        dirFixtures = Path.GetFullPath(dirFixtures);
        var fallos = 0;

        // Runs one check and counts it as failed either when it returns false or when it throws,
        // so a missing element or a Playwright timeout never stops the remaining checks.
        async Task Prueba(string descripcion, Func<Task<bool>> prueba)
        {
            try
            {
                if (await prueba()) { log.Info($"[SMOKE OK]    {descripcion}"); }
                else { fallos++; log.Error($"[SMOKE FALLO] {descripcion}"); }
            }
            catch (Exception ex) { fallos++; log.Error($"[SMOKE FALLO] {descripcion}: {ex.Message}"); }
        }

        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new() { Headless = true });
        var page = await browser.NewPageAsync();
        // Every locator action waits up to 15000 ms (15 s) before it throws and is counted as a
        // failure.
        page.SetDefaultTimeout(15000);

        // ---- PSMS_PRFB_12: Examination Progress (= la página real de selectores.py) ----
        var ht = Path.Combine(dirFixtures, "PSMS_PRFB_12_Examination Progress.html");
        // A missing fixture counts as a single failure, and none of its checks run.
        if (File.Exists(ht))
        {
            // DOMContentLoaded is enough for static saved pages; there is no network activity to
            // wait for.
            await page.GotoAsync(new Uri(ht).AbsoluteUri, new() { WaitUntil = WaitUntilState.DOMContentLoaded });

            await Prueba("Progress: buscador ISO #ctl00_cphBody_txtISONumber",
                async () => await page.Locator("#ctl00_cphBody_txtISONumber").CountAsync() == 1);
            // Both conditions are required: lnkGet exists once and lbtGet is absent, so the test
            // fails if the page ever grows the other button id.
            await Prueba("Progress: botón Search REAL #ctl00_cphBody_lnkGet (lbtGet NO existe en la página 12)",
                async () => await page.Locator("#ctl00_cphBody_lnkGet").CountAsync() == 1
                            && await page.Locator("#ctl00_cphBody_lbtGet").CountAsync() == 0);
            // The Save link is matched as raw text in the page source rather than by element id,
            // since the check looks for its postback name.
            await Prueba("Progress: link Save ctl00$cphBody$lnkSave (postback registrado)",
                async () => (await page.ContentAsync()).Contains("ctl00$cphBody$lnkSave"));
            await Prueba("Progress: cabecera de pestaña RT __tab_..._tpnRTProgress",
                async () => await page.Locator("#__tab_ctl00_cphBody_tabProgress_tpnRTProgress").CountAsync() == 1);
            await Prueba("Progress: cabeceras de las 10 pestañas END", async () =>
            {
                // All ten tab headers must be present exactly once; the first missing or
                // duplicated header ends the loop with false.
                foreach (var tab in new[] { "RT", "UT", "MT", "PT", "PMI", "FN", "PWHT", "HT", "PADLT", "Orif" })
                    if (await page.Locator($"#__tab_ctl00_cphBody_tabProgress_tpn{tab}Progress").CountAsync() != 1) return false;
                return true;
            });
            // Distinct avoids checking the same tab twice when several EndATab entries map to one
            // tab.
            foreach (var tab in RobotConfig.EndATab.Values.Distinct())
                await Prueba($"Progress: pestaña {tab} con panel + gdv{tab}Progress + gdv{tab}ProgressInfo", async () =>
                {
                    var basePanel = $"ctl00_cphBody_tabProgress_tpn{tab}Progress";
                    return await page.Locator($"#{basePanel}").CountAsync() == 1
                        && await page.Locator($"#{basePanel}_gdv{tab}Progress").CountAsync() == 1
                        && await page.Locator($"#{basePanel}_gdv{tab}ProgressInfo").CountAsync() == 1;
                });

            await Prueba("Progress: localizar fila W.No=013 -> ctl03 y sus campos Rep/Date/Acc", async () =>
            {
                var labels = page.Locator("span[id^='ctl00_cphBody_tabProgress_tpnRTProgress_gdvRTProgressInfo_'][id$='_lblWeldNo']");
                int n = await labels.CountAsync();
                for (int i = 0; i < n; i++)
                {
                    if ((await labels.Nth(i).InnerTextAsync()).Trim() != "013") continue;
                    var id = await labels.Nth(i).GetAttributeAsync("id") ?? "";
                    // A weld found under any other row token fails the check instead of searching
                    // on, because the editable fields are addressed by that exact token.
                    if (!id.Contains("_ctl03_")) return false; // la ordinalidad se preserva tal cual
                    // The Rep/Date/Acc inputs live in gdvRTProgress, a different grid from the
                    // gdvRTProgressInfo labels; they are linked only by sharing the same ctlNN row
                    // token, so the prefix reuses ctl03.
                    var pref = "ctl00_cphBody_tabProgress_tpnRTProgress_gdvRTProgress_ctl03_";
                    return await page.Locator($"#{pref}txtRtrep").CountAsync() == 1
                        && await page.Locator($"#{pref}txtRtDate").CountAsync() == 1
                        && await page.Locator($"#{pref}ddlIsAccepted_Visible").CountAsync() == 1;
                }
                return false;
            });
            // Regla weld EXACTA (UI v1.7.4): el lote 013 NO debe casar con la fila 013A.
            await Prueba("Progress: regla weld EXACTA (013A NO debe casar con 013)", async () =>
            {
                var labels = page.Locator("span[id^='ctl00_cphBody_tabProgress_tpnRTProgress_gdvRTProgressInfo_'][id$='_lblWeldNo']");
                int n = await labels.CountAsync();
                for (int i = 0; i < n; i++)
                    if (string.Equals((await labels.Nth(i).InnerTextAsync()).Trim(), "013A", StringComparison.OrdinalIgnoreCase))
                        return false;
                return true;
            });
            await Prueba("Progress: lectura de todas las filas RT de la página (009/013/016 -> ctl02/03/04)", async () =>
            {
                var filas = await LorneRelWeb.LeerFilasPaginaAsync(page, "RT");
                // Fewer than three rows cannot hold the three expected welds, so the lookup is
                // skipped.
                if (filas.Count < 3) return false;
                var esperado = new Dictionary<string, string> { ["009"] = "ctl02", ["013"] = "ctl03", ["016"] = "ctl04" };
                foreach (var w in new[] { "009", "013", "016" })
                {
                    var f = filas.FirstOrDefault(x => x.Weld == w);
                    // Each weld must be present and sit at its expected row token; for example 016
                    // must map to ctl04.
                    if (f == null || f.Ctl != esperado[w]) return false;
                }
                return true;
            });
            // Lote: todas las filas del lote se emparejan en UNA sola pasada; y el Spool del batch
            // casa (campo Spool opcional: además del W.No) pero un spool ajeno no casa.
            await Prueba("Progress: emparejar varias filas del lote en una sola pasada (y descartar el spool ajeno)", async () =>
            {
                // First throws if no row has weld 013; the exception is caught by Prueba and
                // counted as one failure.
                var f = (await LorneRelWeb.LeerFilasPaginaAsync(page, "RT")).First(x => x.Weld == "013");
                // The four calls cover no spool, the row's own spool, a foreign spool and a
                // near-miss weld number; only the first two may match.
                return LorneRelWeb.FilaCoincide(f, null, "013")             // sin spool: solo W.No
                    && LorneRelWeb.FilaCoincide(f, f.Spool, "013")          // spool del batch coincide
                    && !LorneRelWeb.FilaCoincide(f, "SPOOL-QUE-NO-ES", "013") // spool ajeno: DESCARTA
                    && !LorneRelWeb.FilaCoincide(f, null, "013A");          // regla weld exacta
            });
            // Regla LorneRel grabada: Accepted (select pintado) 'A', Reject (_Visible) 'R'.
            await Prueba("Progress: opciones A/R/RS del ddlIsAccepted_Visible", async () =>
            {
                // Row ctl02 is the first data row of the grid, so the option list is read from
                // that row only.
                var opciones = await page.Locator("#ctl00_cphBody_tabProgress_tpnRTProgress_gdvRTProgress_ctl02_ddlIsAccepted_Visible option").AllInnerTextsAsync();
                return opciones.Contains("A") && opciones.Contains("R") && opciones.Contains("RS");
            });
            // En RT solo existe el select «_Visible»; el select plano «ddlIsAccepted» es de HT/PT/...
            await Prueba("Progress: RT sin select plano ddlIsAccepted (solo _Visible; el plano es de HT/PT/...)", async () =>
                await page.Locator("select[id$='ddlIsAccepted']").CountAsync() == 0
                && await page.Locator("select[id$='ddlIsAccepted_Visible']").CountAsync() > 0);

        }
        else { fallos++; log.Error($"[SMOKE FALLO] no existe el fixture {ht}"); }

        // ---- PSM_PRFB_07_BatchStatus_2: Batch Status (página 07, como smoke.html) ----
        var bs2 = Path.Combine(dirFixtures, "PSM_PRFB_07_BatchStatus_2.html");
        if (File.Exists(bs2))
        {
            await page.GotoAsync(new Uri(bs2).AbsoluteUri, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await Prueba("BatchStatus: botón Search #ctl00_cphBody_lbtGet (aquí sí es lbtGet)",
                async () => await page.Locator("#ctl00_cphBody_lbtGet").CountAsync() == 1);
            await Prueba("BatchStatus: grid «ISO Level» #ctl00_cphBody_gdvISO (clic del ISO — grabación 19/07)",
                async () => await page.Locator("#ctl00_cphBody_gdvISO").CountAsync() == 1);
            await Prueba("BatchStatus: matriz gdvBatchStatus con filas Spool/Weld",
                async () => await page.Locator("span[id^='ctl00_cphBody_gdvBatchStatus_'][id$='_lblWeldNo']").CountAsync() > 0);
            await Prueba("BatchStatus: ancla de celda de batch lnkMT con nº 13114 (celda verde)", async () =>
            {
                // La celda verde de la matriz es el enlace lnkMT cuyo texto es el nº de batch.
                var anclas = page.Locator("a[id^='ctl00_cphBody_gdvBatchStatus_'][id*='_lnkMT']");
                int n = await anclas.CountAsync();
                for (int i = 0; i < n; i++)
                    if ((await anclas.Nth(i).InnerTextAsync()).Trim() == "13114") return true;
                return false;
            });
            await Prueba("BatchStatus: título de ISO cargada #ctl00_cphBody_lblISONo",
                async () => (await page.Locator("#ctl00_cphBody_lblISONo").InnerTextAsync()).Contains("VO20R-VO-LFL-26101_01"));
        }
        else { fallos++; log.Error($"[SMOKE FALLO] no existe el fixture {bs2}"); }

        // ---- PSM_PRFB_07_BatchStatus_3: Suggestion of Fabrication Preparation for NDE ----
        var bs3 = Path.Combine(dirFixtures, "PSM_PRFB_07_BatchStatus_3.html");
        if (File.Exists(bs3))
        {
            await page.GotoAsync(new Uri(bs3).AbsoluteUri, new() { WaitUntil = WaitUntilState.DOMContentLoaded });
            await Prueba("Suggestion: grid cusGrdvWeldsInBatch... con fila y checkbox Sel",
                async () => await page.Locator("input[id^='ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_'][id$='_chkSelected']").CountAsync() > 0);
            await Prueba("Suggestion: fila con lblISO + lblSpoolNo + lblWeldNo (S001 = prefijo W.Cat)", async () =>
            {
                // Only the first data row, ctl02, is inspected.
                var iso = (await page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_ctl02_lblISO").InnerTextAsync()).Trim();
                var w = (await page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_ctl02_lblWeldNo").InnerTextAsync()).Trim();
                return iso.StartsWith("VO20R", StringComparison.OrdinalIgnoreCase) && w == "S001";
            });
            await Prueba("Suggestion: contador lblNoFabricationPreparationNDE y Save lbtSaveFabricationPreparationNDE",
                async () => await page.Locator("#ctl00_cphBody_lblNoFabricationPreparationNDE").CountAsync() == 1
                            && await page.Locator("#ctl00_cphBody_lbtSaveFabricationPreparationNDE").CountAsync() == 1);
        }
        else { fallos++; log.Error($"[SMOKE FALLO] no existe el fixture {bs3}"); }

        log.Info(fallos == 0
            ? "SMOKE OFFLINE: todos los selectores validados contra los HTML reales."
            : $"SMOKE OFFLINE: {fallos} comprobación(es) fallida(s).");
        // Exit code 0 only when every check and every fixture passed, 1 otherwise.
        return fallos == 0 ? 0 : 1;
    }
}
