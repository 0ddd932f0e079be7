/*
 * Translates the visible English text of a WPF element tree into Spanish and back, using one fixed
 * English-to-Spanish table. Apply stores the requested language in shared static state, then walks
 * every logical and visual descendant of the given root once. Along the way it rewrites string
 * text, content, tooltips, headers and list or grid column headers through T. Before each rewrite,
 * the untranslated string is stashed on the object itself in a private attached property. Every
 * later call therefore translates from that stored original, never from whichever language is on
 * screen, until code sets another text, which becomes the new original. T can also be called
 * directly for text that code builds at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanveZa.BridaLio.Services;

/// <summary>
/// Static, so the selected language and the table are shared by every window and every caller of T
/// in the process. Element access goes through DependencyObject GetValue and SetValue, which WPF
/// only allows on the thread that owns those elements. Apply must therefore run on the UI thread of
/// the window being translated.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Holds the text an object showed the first time the walk saw it, before any translation, or
    /// the text that code set on it since. It is set on TextBlocks, prompt TextBoxes,
    /// string-content controls and GridView or DataGrid columns. No object is more than one of
    /// these, so one property serves all of them. It is registered without metadata, so an object
    /// that has never been visited reads back null. The walk treats that null as "use the current
    /// value as the original".
    /// </summary>
    private static readonly DependencyProperty OriginalTextProperty =
        DependencyProperty.RegisterAttached("OriginalText", typeof(string), typeof(LocalizationService));

    /// <summary>
    /// Kept separate from OriginalText because one element can carry both a translated text or
    /// content and a string tooltip. With a shared property, the first stored original would be
    /// reused as the key for the other, and one of them would show the wrong text.
    /// </summary>
    private static readonly DependencyProperty OriginalToolTipProperty =
        DependencyProperty.RegisterAttached("OriginalToolTip", typeof(string), typeof(LocalizationService));

    /// <summary>
    /// Kept apart for the same reason. A HeaderedContentControl such as a GroupBox, Expander or
    /// TabItem is also a ContentControl, so its Header and its Content are both translated, and
    /// each needs its own remembered original.
    /// </summary>
    private static readonly DependencyProperty OriginalHeaderProperty =
        DependencyProperty.RegisterAttached("OriginalHeader", typeof(string), typeof(LocalizationService));

    /// <summary>
    /// Keys are compared with StringComparer.Ordinal, so a lookup succeeds only on exact,
    /// case-sensitive text. That includes the doubled spaces before the arrows and the trailing
    /// spaces in "Temperature  "; a label that differs by one character stays in English. The
    /// collection initializer assigns through the indexer, so a key listed twice does not throw,
    /// and the later entry wins: "WAITING" ends as "EN ESPERA", "Target" as "Destino" and "Windows
    /// default" as "Predeterminada de Windows". Entries whose value equals their key show the same
    /// text in both languages.
    /// </summary>
    private static readonly Dictionary<string, string> Spanish = new(StringComparer.Ordinal)
    {
        ["GENERAL"] = "GENERAL",
        ["ANÁLISIS"] = "ANÁLISIS",
        ["SISTEMA"] = "SISTEMA",
        ["Dashboard"] = "Panel",
        ["Optimizer"] = "Optimizador",
        ["Monitor"] = "Monitor",
        ["Game Mode"] = "Modo Juego",
        ["Network"] = "Red",
        ["Devices & Input"] = "Dispositivos y entrada",
        ["Privacy & Cleanup"] = "Privacidad y limpieza",
        ["Tools & Services"] = "Herramientas y servicios",
        ["Rollback Center"] = "Centro de reversión",
        ["DALNELIO Assistant"] = "Asistente DALNELIO",
        ["Settings"] = "Configuración",
        ["About"] = "Acerca de",
        ["Agency performance suite"] = "Suite de rendimiento de LanveZa",
        ["Free edition"] = "Edición gratuita",
        ["SYSTEM ONLINE"] = "SISTEMA EN LÍNEA",
        ["Ready — no pending system changes"] = "Listo — no hay cambios pendientes",
        ["COMMAND CENTER"] = "CENTRO DE CONTROL",
        ["Live system intelligence, measurable optimizations and full rollback control."] = "Información del sistema en vivo, optimizaciones medibles y control total de reversión.",
        ["Run baseline test"] = "Ejecutar prueba base",
        ["Quick optimize  →"] = "Optimización rápida  →",
        ["CPU LOAD"] = "CARGA DE CPU",
        ["GPU LOAD"] = "CARGA DE GPU",
        ["MEMORY"] = "MEMORIA",
        ["NETWORK"] = "RED",
        ["Current throughput"] = "Tráfico actual",
        ["Physical memory usage"] = "Uso de memoria física",
        ["PERFORMANCE TIMELINE"] = "LÍNEA DE RENDIMIENTO",
        ["Real-time system load"] = "Carga del sistema en tiempo real",
        ["LIVE HEADROOM"] = "MARGEN EN VIVO",
        ["Current resource margin"] = "Margen actual de recursos",
        ["Waiting for telemetry"] = "Esperando telemetría",
        ["Live calculation"] = "Cálculo en vivo",
        ["ACTIVE PROCESSES"] = "PROCESOS ACTIVOS",
        ["Highest memory usage"] = "Mayor uso de memoria",
        ["QUICK ACTIONS"] = "ACCIONES RÁPIDAS",
        ["Safe one-click tools"] = "Herramientas seguras de un clic",
        ["Create restore point"] = "Crear punto de restauración",
        ["Flush DNS cache"] = "Vaciar caché DNS",
        ["Open rollback center"] = "Abrir centro de reversión",
        ["ACTIVE PROFILE"] = "PERFIL ACTIVO",
        ["Balanced"] = "Equilibrado",
        ["Designed for gaming, work and daily stability."] = "Diseñado para jugar, trabajar y mantener estabilidad diaria.",
        ["Game profile activation"] = "Activación de perfil de juego",
        ["MANUAL"] = "MANUAL",
        ["Manage profiles  →"] = "Administrar perfiles  →",
        ["OPTIMIZATION ENGINE"] = "MOTOR DE OPTIMIZACIÓN",
        ["Tune Windows with evidence."] = "Ajusta Windows con evidencia.",
        ["Every supported action explains its impact, risk and rollback behavior."] = "Cada acción compatible explica su impacto, riesgo y forma de reversión.",
        ["4 SAFE ACTIONS"] = "4 ACCIONES SEGURAS",
        ["Apply selected  →"] = "Aplicar selección  →",
        ["RECOMMENDED"] = "RECOMENDADO",
        ["REVIEW"] = "REVISAR",
        ["LAB / LOCKED"] = "LABORATORIO / BLOQUEADO",
        ["Safe"] = "Seguro",
        ["Advanced"] = "Avanzado",
        ["Experimental"] = "Experimental",
        ["Gaming basics, input preferences and no service removal."] = "Ajustes básicos gaming, entrada y sin eliminar servicios.",
        ["Power, scheduling and per-game preferences with confirmation."] = "Energía, programación y preferencias por juego con confirmación.",
        ["Kernel, timers, mitigations and unsupported driver changes."] = "Kernel, temporizadores, mitigaciones y cambios de controladores no compatibles.",
        ["SYSTEM & GAMING"] = "SISTEMA Y JUEGOS",
        ["INPUT & RESPONSIVENESS"] = "ENTRADA Y RESPUESTA",
        ["Windows Game Mode"] = "Modo Juego de Windows",
        ["Enable the current user's Game Mode preference."] = "Activa la preferencia Modo Juego del usuario actual.",
        ["Disable background capture"] = "Desactivar captura en segundo plano",
        ["Turns off Game DVR recording for the current user."] = "Desactiva la grabación de Game DVR para el usuario actual.",
        ["Mouse acceleration off"] = "Desactivar aceleración del mouse",
        ["Applies a 1:1 Windows pointer preference; does not change DPI or Hz."] = "Aplica una preferencia de puntero 1:1; no cambia DPI ni Hz.",
        ["Fast keyboard repeat"] = "Repetición rápida del teclado",
        ["Uses supported current-user repeat delay and speed values."] = "Usa valores compatibles de retraso y velocidad del usuario actual.",
        ["Rollback protection is active"] = "La protección de reversión está activa",
        ["DALNELIO captures previous registry values before applying supported changes."] = "DALNELIO guarda los valores anteriores antes de aplicar cambios compatibles.",
        ["View change plan"] = "Ver plan de cambios",
        ["LIVE TELEMETRY"] = "TELEMETRÍA EN VIVO",
        ["DALNELIO Monitor"] = "Monitor DALNELIO",
        ["Hardware sensors, resource history and latency indicators in one view."] = "Sensores, historial de recursos e indicadores de latencia en una sola vista.",
        ["LIVE • 1 SEC"] = "EN VIVO • 1 S",
        ["Temperature  "] = "Temperatura  ",
        ["Clock  "] = "Frecuencia  ",
        ["Sensor unavailable"] = "Sensor no disponible",
        ["SYSTEM DISKS"] = "UNIDADES DEL SISTEMA",
        ["NETWORK I/O"] = "E/S DE RED",
        ["ADVANCED DIAGNOSTIC"] = "DIAGNÓSTICO AVANZADO",
        ["Driver-level latency capture is isolated from the standard monitor."] = "La captura de latencia de controladores está separada del monitor normal.",
        ["ADAPTIVE PROFILES"] = "PERFILES ADAPTABLES",
        ["DALNELIO Game Mode"] = "Modo Juego DALNELIO",
        ["Switch behavior by workload without turning Windows into an unstable benchmark."] = "Cambia el comportamiento según la carga sin convertir Windows en una prueba inestable.",
        ["Gaming"] = "Gaming",
        ["Productivity"] = "Oficina",
        ["Office"] = "Oficina",
        ["Balanced profile"] = "Perfil equilibrado",
        ["Activate Gaming"] = "Activar Gaming",
        ["Activate Productivity"] = "Activar Oficina",
        ["Activate Balanced"] = "Activar Equilibrado",
        ["GAME LIBRARY"] = "BIBLIOTECA DE JUEGOS",
        ["Detect games"] = "Detectar juegos",
        ["AUTOMATION PREVIEW"] = "VISTA PREVIA DE AUTOMATIZACIÓN",
        ["Detect game process"] = "Detectar proceso del juego",
        ["Apply supported actions"] = "Aplicar acciones compatibles",
        ["Restore normal profile"] = "Restaurar perfil normal",
        ["AFTER CONFIRM"] = "TRAS CONFIRMAR",
        ["ROLLBACK"] = "REVERSIÓN",
        ["OSD overlay"] = "Superposición OSD",
        ["PROFILE IMPACT"] = "IMPACTO DEL PERFIL",
        ["Changes are intentionally small and measurable."] = "Los cambios son intencionalmente pequeños y medibles.",
        ["Security"] = "Seguridad",
        ["Reversibility"] = "Reversibilidad",
        ["CONNECTION INTELLIGENCE"] = "INTELIGENCIA DE CONEXIÓN",
        ["DALNELIO Network"] = "Red DALNELIO",
        ["Measure latency, jitter, packet loss and DNS independently."] = "Mide latencia, jitter, pérdida de paquetes y DNS por separado.",
        ["Run full network test  →"] = "Ejecutar prueba de red  →",
        ["PING"] = "PING",
        ["JITTER"] = "JITTER",
        ["PACKET LOSS"] = "PÉRDIDA DE PAQUETES",
        ["Round-trip time"] = "Tiempo de ida y vuelta",
        ["Latency variation"] = "Variación de latencia",
        ["Lower is more consistent"] = "Más bajo significa mayor estabilidad",
        ["FASTEST DNS"] = "DNS MÁS RÁPIDO",
        ["Not tested"] = "Sin probar",
        ["DNS affects name resolution, not game routes."] = "El DNS afecta la resolución de nombres, no la ruta del juego.",
        ["LATENCY SAMPLES"] = "MUESTRAS DE LATENCIA",
        ["Stability during the test"] = "Estabilidad durante la prueba",
        ["DNS PROVIDERS"] = "PROVEEDORES DNS",
        ["Reference resolvers"] = "Resolvedores de referencia",
        ["Apply fastest DNS"] = "Aplicar DNS más rápido",
        ["Select adapter and save current DNS first."] = "Selecciona el adaptador y guarda primero el DNS actual.",
        ["ROUTE REALITY CHECK"] = "COMPROBACIÓN REAL DE RUTA",
        ["TRANSPARENT METRICS"] = "MÉTRICAS TRANSPARENTES",
        ["PERIPHERAL INTELLIGENCE"] = "INTELIGENCIA DE PERIFÉRICOS",
        ["DALNELIO Devices & Input"] = "Dispositivos y entrada DALNELIO",
        ["Real Plug and Play inventory, input testing and vendor capability boundaries."] = "Inventario Plug and Play real, pruebas de entrada y límites del fabricante.",
        ["Refresh devices"] = "Actualizar dispositivos",
        ["CONNECTED HARDWARE"] = "HARDWARE CONECTADO",
        ["Windows Plug and Play inventory"] = "Inventario Plug and Play de Windows",
        ["INPUT TEST LAB"] = "LABORATORIO DE ENTRADA",
        ["Event responsiveness"] = "Respuesta de eventos",
        ["Click, then press keys"] = "Haz clic y presiona teclas",
        ["Move the mouse here"] = "Mueve el mouse aquí",
        ["DEVICE CAPABILITY RULE"] = "REGLA DE CAPACIDAD DEL DISPOSITIVO",
        ["PRIVACY & STORAGE"] = "PRIVACIDAD Y ALMACENAMIENTO",
        ["Clean without breaking Windows."] = "Limpia sin dañar Windows.",
        ["Conservative privacy controls and explicit cleanup targets."] = "Controles de privacidad conservadores y objetivos de limpieza explícitos.",
        ["Preview selected"] = "Previsualizar selección",
        ["PRIVACY"] = "PRIVACIDAD",
        ["CLEANUP"] = "LIMPIEZA",
        ["Disable Bing web suggestions"] = "Desactivar sugerencias web de Bing",
        ["User temporary files"] = "Archivos temporales del usuario",
        ["DNS resolver cache"] = "Caché del resolvedor DNS",
        ["DirectX shader cache"] = "Caché de sombreadores DirectX",
        ["CLEANUP ESTIMATE"] = "ESTIMACIÓN DE LIMPIEZA",
        ["Run preview to calculate current targets"] = "Ejecuta la vista previa para calcular los objetivos",
        ["Nothing is removed from this preview screen."] = "Nada se elimina desde esta vista previa.",
        ["Clean selected"] = "Limpiar selección",
        ["SYSTEM TOOLKIT"] = "HERRAMIENTAS DEL SISTEMA",
        ["Diagnostics, repair and services."] = "Diagnósticos, reparación y servicios.",
        ["Flush DNS"] = "Vaciar DNS",
        ["System File Checker"] = "Comprobador de archivos del sistema",
        ["DISM Health"] = "Estado DISM",
        ["Resource Monitor"] = "Monitor de recursos",
        ["Services Console"] = "Consola de servicios",
        ["Run"] = "Ejecutar",
        ["Open resmon"] = "Abrir resmon",
        ["Open services.msc"] = "Abrir services.msc",
        ["SAFETY LEDGER"] = "REGISTRO DE SEGURIDAD",
        ["Every compatible DALNELIO action stores the previous value before changing Windows."] = "Cada acción compatible guarda el valor anterior antes de cambiar Windows.",
        ["Restore all saved changes"] = "Restaurar todos los cambios",
        ["CAPTURED VALUES"] = "VALORES GUARDADOS",
        ["Registry values ready to restore"] = "Valores listos para restaurar",
        ["CURRENT USER"] = "USUARIO ACTUAL",
        ["STATUS"] = "ESTADO",
        ["CLEAN"] = "LIMPIO",
        ["CHANGE HISTORY"] = "HISTORIAL DE CAMBIOS",
        ["Captured before-state values"] = "Comparación de valores nuevos y anteriores",
        ["Refresh"] = "Actualizar",
        ["Group"] = "Grupo",
        ["Registry path"] = "Ruta del registro",
        ["Value"] = "Valor",
        ["Captured"] = "Guardado",
        ["LOCAL GUIDANCE"] = "GUÍA LOCAL",
        ["DIAGNOSTIC GUIDANCE"] = "GUÍA DE DIAGNÓSTICO",
        ["Interprets DALNELIO telemetry and recommends safe diagnostic steps."] = "Interpreta la telemetría de DALNELIO y recomienda pasos de diagnóstico seguros.",
        ["QUICK QUESTIONS"] = "PREGUNTAS RÁPIDAS",
        ["Why does 18 ms feel slower?"] = "¿Por qué 18 ms se sienten lentos?",
        ["Why do my FPS drop in endgame?"] = "¿Por qué bajan mis FPS al final?",
        ["What is DPC latency?"] = "¿Qué es la latencia DPC?",
        ["Should I clean standby RAM?"] = "¿Debo limpiar la RAM standby?",
        ["AI integration"] = "Integración de IA",
        ["Evidence-first recommendations"] = "Recomendaciones basadas en evidencia",
        ["Ask about your hardware or an DALNELIO metric…"] = "Pregunta sobre tu hardware o una métrica de DALNELIO…",
        ["Ask locally"] = "Preguntar localmente",
        ["Ask"] = "Preguntar",
        ["PRIVACY"] = "PRIVACIDAD",
        ["APPLICATION"] = "APLICACIÓN",
        ["Local DALNELIO preferences. System changes remain in their own modules."] = "Preferencias locales de DALNELIO. Los cambios del sistema permanecen en sus módulos.",
        ["BEHAVIOR"] = "COMPORTAMIENTO",
        ["Start with Windows"] = "Iniciar con Windows",
        ["Minimize to tray"] = "Minimizar a la bandeja",
        ["Restore last page"] = "Restaurar última página",
        ["UPDATES & DATA"] = "ACTUALIZACIONES Y DATOS",
        ["Update channel"] = "Canal de actualización",
        ["Stable releases"] = "Versiones estables",
        ["Anonymous crash reports"] = "Informes anónimos de errores",
        ["Hardware sensor provider"] = "Proveedor de sensores",
        ["Save preferences"] = "Guardar preferencias",
        ["Language"] = "Idioma",
        ["Name"] = "Nombre",
        ["Change name or language"] = "Cambiar nombre o idioma",
        ["No supported launcher manifests were found."] = "No se encontraron manifiestos de launchers compatibles.",
        ["Scanning Steam, Epic Games and Riot…"] = "Analizando Steam, Epic Games y Riot…",
        ["Run full network test  →"] = "Ejecutar prueba de red  →",
        ["Adapter selection and rollback are required first."] = "Primero se requiere seleccionar el adaptador y guardar su configuración anterior.",
        ["GAME ROUTE LAB"] = "LABORATORIO DE RUTAS DE JUEGO",
        ["Measure the routes your game is actually using"] = "Mide las rutas que tu juego está usando realmente",
        ["Choose a detected title. For real results, launch it and enter an online menu or match."] = "Elige un juego detectado. Para obtener resultados reales, ábrelo y entra a un menú en línea o a una partida.",
        ["General ping and in-match ping are different measurements. Open an online menu or match to observe real endpoints."] = "El ping general y el ping de partida son mediciones distintas. Abre un menú en línea o una partida para observar endpoints reales.",
        ["Test active game routes  →"] = "Probar rutas activas  →",
        ["Waiting for a game"] = "Esperando un juego",
        ["Refresh live every 5 s"] = "Actualizar en vivo cada 5 s",
        ["DALNELIO never labels a server region without a verified publisher endpoint or an observed route."] = "DALNELIO no etiqueta una región sin un endpoint verificado del publisher o una ruta observada.",
        ["A DNS change will not lower game-server ping after the connection is established."] = "Cambiar el DNS no reducirá el ping del servidor después de establecer la conexión.",
        ["Resolver tests and active game routes are intentionally measured separately."] = "Las pruebas del resolvedor y las rutas activas del juego se miden por separado.",
        ["PROFILE"] = "PERFIL",
        ["SYSTEM INFO"] = "INFORMACIÓN DEL SISTEMA",
        ["Windows kernel"] = "Kernel de Windows",
        ["Application"] = "Aplicación",
        ["License"] = "Licencia",
        ["Free"] = "Gratis",
        ["Uses the current-user startup entry and does not require administrator rights."] = "Usa el inicio del usuario actual y no requiere permisos de administrador.",
        ["Planned for the signed installer release."] = "Planeado para la versión con instalador firmado.",
        ["Disabled because no LanveZa privacy endpoint is configured."] = "Desactivado porque aún no hay un endpoint de privacidad de LanveZa.",
        ["Applies after restarting the application."] = "Se aplica después de reiniciar la aplicación.",
        ["DALNELIO OS remains a separate research and development product."] = "DALNELIO OS permanece como un producto separado de investigación y desarrollo.",
        ["Compare what DALNELIO applied with the captured value from before the change."] = "Compara lo que aplicó DALNELIO con el valor guardado antes del cambio.",
        ["APPLIED BY DALNELIO"] = "APLICADO POR DALNELIO",
        ["BEFORE DALNELIO"] = "ANTES DE DALNELIO",
        ["Restore"] = "Restaurar",
        ["Restore this change"] = "Restaurar este cambio",
        ["GAME PROFILE EDITOR"] = "EDITOR DE PERFIL DEL JUEGO",
        ["Select an installed game"] = "Selecciona un juego instalado",
        ["High-performance GPU preference"] = "Preferencia de GPU de alto rendimiento",
        ["Disable fullscreen optimizations"] = "Desactivar optimizaciones de pantalla completa",
        ["Apply game profile"] = "Aplicar perfil del juego",
        ["Installed"] = "Instalado",
        ["Running"] = "En ejecución",
        ["Applied ✓"] = "Aplicado ✓",
        ["Process"] = "Proceso",
        ["Memory"] = "Memoria",
        ["Processor"] = "Procesador",
        ["Graphics adapter"] = "Adaptador gráfico",
        ["MANUAL"] = "MANUAL",
        ["Welcome."] = "Bienvenido.",
        ["WAITING"] = "ESPERANDO",
        ["12 ICMP samples"] = "12 muestras ICMP",
        ["Target: 0%"] = "Objetivo: 0%",
        ["DALNELIO only enables options backed by a detected executable."] = "DALNELIO solo habilita opciones respaldadas por un ejecutable detectado.",
        ["Prefer high-performance GPU"] = "Preferir GPU de alto rendimiento",
        ["Windows per-application graphics preference."] = "Preferencia gráfica de Windows por aplicación.",
        ["Per-executable compatibility flag with rollback."] = "Marca de compatibilidad por ejecutable con reversión.",
        ["GAME-SPECIFIC CAPABILITIES"] = "CAPACIDADES ESPECÍFICAS DEL JUEGO",
        ["Select a title to inspect supported options."] = "Selecciona un título para revisar las opciones compatibles.",
        ["Apply game profile"] = "Aplicar perfil del juego",
        ["Uses the current-user startup registry entry; no administrator rights required."] = "Usa la entrada de inicio del usuario actual; no requiere permisos de administrador.",
        ["Remember navigation and non-system preferences."] = "Recuerda la navegación y preferencias que no modifican el sistema.",
        ["Disabled because no LanveZa privacy endpoint exists yet."] = "Desactivado porque aún no existe un endpoint de privacidad de LanveZa.",
        ["LibreHardwareMonitor local readings. Applies after restart."] = "Lecturas locales de LibreHardwareMonitor. Se aplica al reiniciar.",
        ["DALNELIO OS remains a separate research and development project."] = "DALNELIO OS permanece como un proyecto separado de investigación y desarrollo.",
        ["Compare what DALNELIO applied with the exact value that existed before."] = "Compara lo que aplicó DALNELIO con el valor exacto que existía antes.",
        ["SCOPE"] = "ALCANCE",
        ["No driver, BIOS or security rollback claimed"] = "No se afirma revertir controladores, BIOS ni seguridad",
        ["Local JSON ledger in AppData"] = "Registro JSON local en AppData",
        ["New setting compared with the previous setting"] = "Configuración nueva comparada con la anterior",
        ["CHANGE"] = "CAMBIO",
        ["Every action below changes a real Windows setting and records its previous value."] = "Cada acción cambia una configuración real de Windows y guarda su valor anterior.",
        ["8 REAL ACTIONS"] = "8 ACCIONES REALES",
        ["11 REAL ACTIONS"] = "11 ACCIONES REALES",
        ["Applied ✓"] = "Aplicado ✓",
        ["MEASURABLE"] = "MEDIBLE",
        ["SECURITY BOUNDARY"] = "LÍMITE DE SEGURIDAD",
        ["Current-user settings, supported power plans and full rollback."] = "Configuraciones del usuario, planes de energía compatibles y reversión completa.",
        ["Power and responsiveness changes that may require sign-out or restart."] = "Cambios de energía y respuesta que pueden requerir cerrar sesión o reiniciar.",
        ["Kernel safety"] = "Seguridad del kernel",
        ["DALNELIO never disables mitigations, Defender, HPET or driver security to fabricate FPS."] = "DALNELIO nunca desactiva mitigaciones, Defender, HPET ni seguridad de controladores para fabricar FPS.",
        ["High-performance power plan"] = "Plan de energía de alto rendimiento",
        ["Uses Windows powercfg and records the previous active plan."] = "Usa powercfg de Windows y guarda el plan activo anterior.",
        ["Reduce Explorer startup delay"] = "Reducir retraso de inicio del Explorador",
        ["Sets the supported current-user StartupDelayInMSec preference."] = "Establece la preferencia compatible StartupDelayInMSec del usuario.",
        ["INPUT & INTERFACE"] = "ENTRADA E INTERFAZ",
        ["Disable transparency effects"] = "Desactivar efectos de transparencia",
        ["Reduces Windows shell visual effects for the current user."] = "Reduce los efectos visuales del shell para el usuario actual.",
        ["Reduce shell animations"] = "Reducir animaciones del shell",
        ["Minimizes current-user window animation overhead; sign-out may be needed."] = "Reduce las animaciones de ventanas del usuario; puede requerir cerrar sesión.",
        ["Disable Search highlights"] = "Desactivar destacados de Búsqueda",
        ["Removes rotating search content from the current user's Windows Search box."] = "Quita el contenido rotativo del cuadro de Búsqueda de Windows del usuario.",
        ["Disable taskbar Widgets"] = "Desactivar Widgets de la barra",
        ["Turns off the Windows 11 Widgets button for this user; Explorer refresh may be needed."] = "Desactiva el botón Widgets de Windows 11; puede requerir actualizar el Explorador.",
        ["Disable Windows suggestions"] = "Desactivar sugerencias de Windows",
        ["Turns off consumer suggestions and soft-landing prompts for this user."] = "Desactiva sugerencias promocionales y avisos para este usuario.",
        ["Registry value types and the active power scheme are captured before every change."] = "Los tipos de valores del registro y el plan de energía activo se guardan antes de cada cambio.",
        ["Auto-detect running games"] = "Detectar juegos en ejecución",
        ["Reading installed launcher manifests"] = "Leyendo manifiestos de launchers instalados",
        ["Every tool is launched explicitly and reports what Windows is doing."] = "Cada herramienta se ejecuta explícitamente e informa lo que Windows está haciendo.",
        ["ADMIN ONLY WHEN REQUIRED"] = "ADMIN SOLO CUANDO SE REQUIERE",
        ["Clear the Windows resolver cache."] = "Limpia la caché del resolvedor de Windows.",
        ["Open an elevated SFC scan."] = "Abre un análisis SFC con permisos elevados.",
        ["Check the Windows image health."] = "Comprueba el estado de la imagen de Windows.",
        ["Open the native Windows monitor."] = "Abre el monitor nativo de Windows.",
        ["Inspect service status before changes."] = "Revisa el estado de los servicios antes de cambiarlos.",
        ["DPC / ISR Live Scan"] = "Análisis DPC / ISR en vivo",
        ["Measures Windows DPC time and interrupts for 10 seconds."] = "Mide durante 10 segundos el tiempo DPC y las interrupciones de Windows.",
        ["Run 10-second scan"] = "Ejecutar análisis de 10 segundos",
        ["LIVE COMMAND STATUS"] = "ESTADO DEL COMANDO",
        ["No diagnostic command running"] = "No hay comandos de diagnóstico en ejecución",
        ["Commands run outside the visual thread so the interface remains responsive."] = "Los comandos se ejecutan fuera del hilo visual para mantener la interfaz fluida.",
        ["Observed events: 0/s"] = "Eventos observados: 0/s",
        ["Repeat behavior: Windows preference"] = "Repetición: preferencia de Windows",
        ["Live XInput state unavailable"] = "Estado XInput en vivo no disponible",
        ["Type"] = "Tipo",
        ["Device"] = "Dispositivo",
        ["Manufacturer"] = "Fabricante",
        ["These event counters are a responsiveness test, not a hardware polling-rate measurement."] = "Estos contadores prueban la respuesta de eventos; no miden el polling rate del hardware.",
        ["DALNELIO will never claim it changed Hz, DPI or controller firmware unless the vendor exposes a supported API."] = "DALNELIO nunca afirmará que cambió Hz, DPI o firmware del control salvo que el fabricante exponga una API compatible.",
        ["When available, DALNELIO can deep-link to the correct manufacturer utility."] = "Cuando sea posible, DALNELIO puede abrir la utilidad correcta del fabricante.",
        ["NO SIMULATED RESULTS"] = "SIN RESULTADOS SIMULADOS",
        ["Open Windows DNS settings  →"] = "Abrir configuración DNS de Windows  →",
        ["DALNELIO measures first; Windows remains the source of truth for adapter changes."] = "DALNELIO mide primero; Windows conserva el control de los cambios del adaptador.",
        ["The close button hides DALNELIO in the notification area; use its tray menu to exit."] = "El botón cerrar oculta DALNELIO en el área de notificación; usa el menú de bandeja para salir.",
        ["Local crash logs"] = "Registros de fallos locales",
        ["Stores technical crash details only in AppData; nothing is uploaded."] = "Guarda detalles técnicos solo en AppData; no se sube nada.",
        ["KERNEL & SYSTEM"] = "KERNEL Y SISTEMA",
        ["Kernel build"] = "Compilación del kernel",
        ["Secure Boot"] = "Arranque seguro",
        ["Power plan"] = "Plan de energía",
        ["Version 1.0 • LanveZa"] = "Versión 1.0 • LanveZa",
        ["Free desktop application. DALNELIO OS remains a separate research and development project."] = "Aplicación de escritorio gratuita. DALNELIO OS continúa como proyecto separado de investigación y desarrollo.",
        ["Disable tailored experiences"] = "Desactivar experiencias personalizadas",
        ["Disable advertising ID"] = "Desactivar identificador de publicidad",
        ["Disable activity publishing"] = "Desactivar publicación de actividad",
        ["Recycle Bin"] = "Papelera de reciclaje",
        ["Nothing has been deleted"] = "No se ha eliminado nada",
        ["SECURITY STATUS"] = "ESTADO DE SEGURIDAD",
        ["Current-user privacy controls and explicit cleanup targets with confirmation."] = "Controles de privacidad del usuario y objetivos explícitos de limpieza con confirmación.",
        ["Current-user Windows Search preference."] = "Preferencia de Búsqueda de Windows del usuario actual.",
        ["Stops publishing this user's activity history to connected devices."] = "Detiene la publicación del historial de actividad de este usuario en dispositivos conectados.",
        ["Disables personalized tips based on diagnostic data for this user."] = "Desactiva consejos personalizados basados en datos de diagnóstico para este usuario.",
        ["Turns off the current user's Windows advertising identifier."] = "Desactiva el identificador de publicidad de Windows del usuario actual.",
        ["Windows Security, SmartScreen and exploit mitigations remain enabled."] = "Seguridad de Windows, SmartScreen y las mitigaciones de exploits permanecen activadas.",
        ["Only deletable contents inside the current user's temp directory."] = "Solo contenido eliminable dentro de la carpeta temporal del usuario actual.",
        ["Clears cached name-resolution entries."] = "Limpia entradas almacenadas de resolución de nombres.",
        ["Clears D3DSCache; games may stutter temporarily while rebuilding it."] = "Limpia D3DSCache; los juegos pueden presentar tirones temporales mientras se reconstruye.",
        ["Permanently empties the Recycle Bin after confirmation."] = "Vacía permanentemente la Papelera de reciclaje después de confirmar.",
        ["Nothing is removed until you press Clean selected and confirm."] = "Nada se elimina hasta que presiones Limpiar selección y confirmes.",
        ["A future cloud assistant must use an LanveZa backend. Secrets will never be stored in the desktop executable."] = "Un futuro asistente en la nube deberá usar un backend de LanveZa. Las claves nunca se guardarán en el ejecutable.",
        ["Choose a question to see a diagnostic explanation. DALNELIO will distinguish network latency, input latency, frame time and driver latency instead of treating them as the same problem."] = "Elige una pregunta para ver una explicación de diagnóstico. DALNELIO distingue latencia de red, entrada, frame time y controladores en lugar de tratarlas como el mismo problema.",
        ["LIVE SCAN AVAILABLE"] = "ANÁLISIS EN VIVO DISPONIBLE",
        ["Run the 10-second DPC and interrupt counter scan from Tools & Services."] = "Ejecuta el análisis de 10 segundos de DPC e interrupciones desde Herramientas y servicios.",
        ["Run SFC /scannow"] = "Ejecutar SFC /scannow",
        ["Run CheckHealth"] = "Ejecutar CheckHealth",
        ["SESSION TIMER"] = "TEMPORIZADOR DE SESIÓN",
        ["Low-latency timer request"] = "Solicitud de temporizador de baja latencia",
        ["Requests 0.5 ms while enabled and releases it when DALNELIO exits. Measure frame time; this does not guarantee more FPS."] = "Solicita 0.5 ms mientras está activo y lo libera al cerrar DALNELIO. Mide el frame time; esto no garantiza más FPS.",
        ["Windows default"] = "Valor predeterminado de Windows",
        ["Enable for this session"] = "Activar en esta sesión",
        ["FOREGROUND APP"] = "APLICACIÓN EN PRIMER PLANO",
        ["Measured priority boost"] = "Prioridad medible",
        ["Uses Above Normal priority for the last foreground app. Windows keeps affinity and hybrid-core scheduling control."] = "Usa prioridad superior a la normal para la última aplicación en primer plano. Windows conserva el control de afinidad y del planificador de núcleos híbridos.",
        ["No application boosted"] = "Sin aplicaciones priorizadas",
        ["Boost last foreground app"] = "Priorizar última aplicación",
        ["Restore"] = "Restaurar",
        ["DALNELIO MEMORY"] = "MEMORIA DE DALNELIO",
        ["Trim this app only"] = "Reducir solo esta aplicación",
        ["Returns unused DALNELIO working-set pages to Windows. It never purges game memory or the system standby cache."] = "Devuelve a Windows páginas sin uso del conjunto de trabajo de DALNELIO. Nunca vacía memoria de juegos ni la caché standby del sistema.",
        ["Ready"] = "Listo",
        ["Trim DALNELIO now"] = "Reducir DALNELIO ahora",
        ["Game Launcher"] = "Lanzador de juegos",
        ["App Remover"] = "Eliminador de apps",
        ["Wallpapers"] = "Fondos de pantalla",
        ["Update path"] = "Actualizar ruta",
        ["GAME LIBRARIES"] = "BIBLIOTECAS DE JUEGOS",
        ["DALNELIO Game Launcher"] = "Lanzador de juegos DALNELIO",
        ["Launch games through Steam, Epic, Riot, shortcuts or a verified executable."] = "Inicia juegos mediante Steam, Epic, Riot, accesos directos o un ejecutable verificado.",
        ["Add game"] = "Añadir juego",
        ["Detect games"] = "Detectar juegos",
        ["Search your game library…"] = "Buscar en tu biblioteca…",
        ["Launch"] = "Iniciar",
        ["APP MANAGEMENT"] = "GESTIÓN DE APLICACIONES",
        ["DALNELIO App Remover"] = "Eliminador de apps DALNELIO",
        ["Uninstall registered desktop and Microsoft Store apps with an optional, explicit residual-data cleanup."] = "Desinstala aplicaciones de escritorio y Microsoft Store con limpieza residual opcional y explícita.",
        ["Refresh apps"] = "Actualizar apps",
        ["Search installed applications…"] = "Buscar aplicaciones instaladas…",
        ["Publisher"] = "Editor",
        ["Version"] = "Versión",
        ["Size"] = "Tamaño",
        ["SELECTED APPLICATION"] = "APLICACIÓN SELECCIONADA",
        ["Select an application"] = "Selecciona una aplicación",
        ["No action has been started."] = "No se ha iniciado ninguna acción.",
        ["REMOVAL MODE"] = "MODO DE ELIMINACIÓN",
        ["Uninstall application"] = "Desinstalar aplicación",
        ["Runs the publisher's registered uninstaller and leaves unrelated user folders untouched."] = "Ejecuta el desinstalador registrado y no toca carpetas de usuario ajenas.",
        ["Uninstall + remove residual data"] = "Desinstalar y borrar datos residuales",
        ["Shows the exact app-specific folders first, then removes only confirmed residuals after uninstall."] = "Muestra primero las carpetas exactas y elimina solo los residuos confirmados después de desinstalar.",
        ["Start uninstall"] = "Iniciar desinstalación",
        ["RESIDUAL DATA PREVIEW"] = "VISTA PREVIA DE DATOS RESIDUALES",
        ["Select full cleanup to scan."] = "Selecciona limpieza completa para analizar.",
        ["Scan"] = "Analizar",
        ["DESKTOP EXPERIENCE"] = "EXPERIENCIA DE ESCRITORIO",
        ["DALNELIO Wallpapers"] = "Fondos DALNELIO",
        ["Import your own images or videos and apply them as persistent desktop wallpapers."] = "Importa tus propias imágenes o videos y aplícalos como fondos persistentes del escritorio.",
        ["Import static images or animated videos and apply them as persistent desktop wallpapers."] = "Importa imágenes estáticas o videos animados y aplícalos como fondos persistentes del escritorio.",
        ["Import image"] = "Importar imagen",
        ["Import animated video"] = "Importar video animado",
        ["Import wallpaper"] = "Importar fondo",
        ["Remove from library"] = "Quitar de la biblioteca",
        ["LOCAL LIBRARY"] = "BIBLIOTECA LOCAL",
        ["Select or import a wallpaper"] = "Selecciona o importa un fondo",
        ["Images use the Windows wallpaper API. Videos run behind desktop icons."] = "Las imágenes usan la API de Windows. Los videos se ejecutan detrás de los iconos.",
        ["LAYOUT"] = "DISEÑO",
        ["Desktop fit"] = "Ajuste al escritorio",
        ["Fill"] = "Rellenar",
        ["Fit"] = "Ajustar",
        ["Stretch"] = "Estirar",
        ["Center"] = "Centrar",
        ["ANIMATED AUDIO"] = "AUDIO ANIMADO",
        ["Muted"] = "Silenciado",
        ["Apply wallpaper"] = "Aplicar fondo",
        ["Stop animated wallpaper"] = "Detener fondo animado",
        ["Animated wallpapers require DALNELIO to remain running. DALNELIO enables current-user startup automatically and restores the last animated wallpaper after sign-in."] = "Los fondos animados requieren que DALNELIO siga ejecutándose. DALNELIO activa el inicio del usuario y restaura el último fondo animado al iniciar sesión.",
        ["All ready partitions and removable volumes"] = "Todas las particiones y unidades extraíbles disponibles",
        ["AUTO-DETECTED"] = "DETECCIÓN AUTOMÁTICA",
        ["Expanded current-user privacy controls and explicit cleanup targets with confirmation."] = "Controles ampliados de privacidad del usuario y objetivos de limpieza explícitos con confirmación.",
        ["Disable Windows tips"] = "Desactivar consejos de Windows",
        ["Disable app launch tracking"] = "Desactivar seguimiento de apps",
        ["Disable cloud clipboard"] = "Desactivar portapapeles en la nube",
        ["Disable feedback prompts"] = "Desactivar solicitudes de comentarios",
        ["Stops publishing activity history to connected devices."] = "Detiene la publicación del historial de actividad en dispositivos conectados.",
        ["Disables personalized tips based on diagnostic data."] = "Desactiva consejos personalizados basados en datos de diagnóstico.",
        ["Stops rotating suggestion notifications for this user."] = "Detiene las notificaciones rotativas de sugerencias para este usuario.",
        ["Stops Start from tracking launched desktop programs."] = "Evita que Inicio rastree los programas de escritorio ejecutados.",
        ["Turns off clipboard history and cross-device synchronization."] = "Desactiva el historial del portapapeles y la sincronización entre dispositivos.",
        ["Stops Windows feedback-frequency prompts for this user."] = "Detiene las solicitudes de frecuencia de comentarios de Windows.",
        ["Games may stutter temporarily while shaders rebuild."] = "Los juegos pueden presentar tirones temporales mientras se reconstruyen los shaders.",
        ["Removes thumbcache databases; previews rebuild automatically."] = "Elimina las bases de miniaturas; las vistas previas se reconstruyen automáticamente.",
        ["Deletes local user-mode crash dump files."] = "Elimina los volcados locales de fallos de aplicaciones.",
        ["Deletes archived and queued user error reports."] = "Elimina informes de errores archivados y en cola.",
        ["Explorer thumbnail cache"] = "Caché de miniaturas del Explorador",
        ["Application crash dumps"] = "Volcados de fallos de aplicaciones",
        ["Windows error report queue"] = "Cola de informes de errores de Windows",
        ["PREVIEW DETAILS"] = "DETALLES DE LA VISTA PREVIA",
        ["Every row shows the exact target; preview never deletes anything."] = "Cada fila muestra el objetivo exacto; la vista previa nunca elimina nada.",
        ["Selected"] = "Seleccionado",
        ["Category"] = "Categoría",
        ["Target"] = "Objetivo",
        ["Estimate"] = "Estimación",
        ["Action"] = "Acción",
        ["DISPLAY & AUDIO"] = "PANTALLA Y AUDIO",
        ["WINDOWS INPUT STATE"] = "ESTADO DE ENTRADA DE WINDOWS",
        ["DEVICE HEALTH"] = "ESTADO DE DISPOSITIVOS",
        ["Mouse settings"] = "Configuración del mouse",
        ["Game controllers"] = "Controles de juego",
        ["Device Manager"] = "Administrador de dispositivos",
        ["ACCOUNT AND INITIAL SETUP"] = "CUENTA Y CONFIGURACIÓN INICIAL",
        ["01  DALNELIO ACCOUNT"] = "01  CUENTA DALNELIO",
        ["02  ACTIVATION"] = "02  ACTIVACIÓN",
        ["03  PC TYPE"] = "03  TIPO DE EQUIPO",
        ["04  REAL DETECTION"] = "04  DETECCIÓN REAL",
        ["05  OPTIMIZATION LEVEL"] = "05  NIVEL DE OPTIMIZACIÓN",
        ["Your DALNELIO Account securely links access to this device. DALNELIO never stores your password on this PC."] = "Tu Cuenta DALNELIO vincula de forma segura el acceso con este dispositivo. DALNELIO nunca guarda tu contraseña en esta PC.",
        ["DALNELIO ACCOUNT"] = "CUENTA DALNELIO",
        ["Welcome to DALNELIO."] = "Te damos la bienvenida a DALNELIO.",
        ["Create your account or sign in to securely link this installation. We will configure this PC next."] = "Crea tu cuenta o inicia sesión para vincular esta instalación de forma segura. Después configuraremos esta PC.",
        ["Name (only when creating an account)"] = "Nombre (solo al crear una cuenta)",
        ["Email"] = "Correo electrónico",
        ["Password"] = "Contraseña",
        ["Create DALNELIO Account"] = "Crear Cuenta DALNELIO",
        ["I already have an account"] = "Ya tengo una cuenta",
        ["STEP 2 OF 5"] = "PASO 2 DE 5",
        ["Activate DALNELIO Optimizer."] = "Activa DALNELIO Optimizer.",
        ["Enter a community code during the 60-day launch window. A successful redemption grants Lifetime access to DALNELIO Optimizer and future versions."] = "Escribe un código comunitario durante los 60 días del lanzamiento. Un canje correcto concede acceso Lifetime a DALNELIO Optimizer y sus futuras versiones.",
        ["ACTIVATION CODE"] = "CÓDIGO DE ACTIVACIÓN",
        ["Example: DALNELIO-60D-ABCD-EFGH-JKLM"] = "Ejemplo: DALNELIO-60D-ABCD-EFGH-JKLM",
        ["Your activation code securely links this device to your DALNELIO Account. Each code can be used once."] = "Tu código de activación vincula de forma segura este dispositivo con tu Cuenta DALNELIO. Cada código puede usarse una sola vez.",
        ["Activate Lifetime access"] = "Activar acceso Lifetime",
        ["STEP 3 OF 5"] = "PASO 3 DE 5",
        ["What type of PC do you use?"] = "¿Qué tipo de PC utilizas?",
        ["This helps DALNELIO interpret power, battery, cooling and thermal limits without guessing."] = "Esto ayuda a DALNELIO a interpretar energía, batería, refrigeración y límites térmicos sin adivinar.",
        ["Desktop PC"] = "PC de escritorio",
        ["Tower or custom PC"] = "Torre o equipo personalizado",
        ["Portable PC with a battery"] = "Equipo portátil con batería",
        ["Integrated display and PC"] = "Pantalla y PC integradas",
        ["Continue  →"] = "Continuar  →",
        ["STEP 4 OF 5"] = "PASO 4 DE 5",
        ["This is your PC."] = "Este es tu equipo.",
        ["Real local readings. DALNELIO does not invent sensors or capabilities that Windows does not report."] = "Lecturas locales reales. DALNELIO no inventa sensores ni capacidades que Windows no reporta.",
        ["SYSTEM"] = "SISTEMA",
        ["ARCHITECTURE"] = "ARQUITECTURA",
        ["PROCESSOR"] = "PROCESADOR",
        ["GRAPHICS"] = "GRÁFICOS",
        ["MEMORY"] = "MEMORIA",
        ["The information is correct  →"] = "La información es correcta  →",
        ["STEP 5 OF 5"] = "PASO 5 DE 5",
        ["Choose your starting point."] = "Elige tu punto de partida.",
        ["DALNELIO will save this preference. Real changes will still show a preview and remain reversible."] = "DALNELIO guardará esta preferencia. Los cambios reales seguirán mostrando una vista previa y podrán revertirse.",
        ["Low · Office"] = "Baja · Oficina",
        ["Moderate power, stability and multitasking."] = "Consumo moderado, estabilidad y multitarea.",
        ["CONSERVATIVE"] = "CONSERVADOR",
        ["Medium · Balanced"] = "Media · Equilibrado",
        ["Recommended for daily use, work and games."] = "Recomendado para uso diario, trabajo y juegos.",
        ["High · Gaming"] = "Alta · Gaming",
        ["Prioritizes responsiveness and performance while gaming."] = "Prioriza respuesta y rendimiento cuando juegas.",
        ["Enter DALNELIO Optimizer  →"] = "Entrar a DALNELIO Optimizer  →",
        ["NETWORK"] = "RED",
        ["Remove from library"] = "Quitar de la biblioteca",
        ["Background efficiency mode"] = "Modo eficiente en segundo plano",
        ["Reduces DALNELIO refresh work while hidden without forcing Windows to purge useful memory."] = "Reduce el trabajo de actualización de DALNELIO cuando está oculto sin obligar a Windows a vaciar memoria útil.",
        ["DALNELIO memory care"] = "Cuidado de memoria de DALNELIO",
        ["When hidden and system RAM crosses the threshold, trims only DALNELIO's own working set. Games and the Windows standby cache are never purged."] = "Cuando está oculto y la RAM del sistema supera el umbral, reduce únicamente el conjunto de trabajo de DALNELIO. Nunca vacía juegos ni la caché standby de Windows.",
        ["System RAM threshold"] = "Umbral de RAM del sistema",
        ["DALNELIO Account services ready"] = "Servicios de Cuenta DALNELIO listos",
        ["Temperature not exposed by Windows"] = "Temperatura no expuesta por Windows",
        ["Change system behavior by workload without turning Windows into an unstable benchmark."] = "Cambia el comportamiento según la carga sin convertir Windows en una prueba inestable.",
        ["Preparing DALNELIO Power plans…"] = "Preparando planes DALNELIO Power…",
        ["Scanning libraries and shortcuts"] = "Analizando bibliotecas y accesos directos",
        ["Add .exe"] = "Añadir .exe",
        ["No games were found in supported sources."] = "No se encontraron juegos en las fuentes compatibles.",
        ["Select an installed game"] = "Selecciona un juego instalado",
        ["Options are enabled after verifying a real executable."] = "Las opciones se habilitan al verificar un ejecutable real.",
        ["GPU PREFERENCE"] = "PREFERENCIA DE GPU",
        ["Windows default"] = "Predeterminada de Windows",
        ["Power saving"] = "Ahorro de energía",
        ["High performance"] = "Alto rendimiento",
        ["Disable fullscreen optimizations"] = "Desactivar optimizaciones de pantalla completa",
        ["Per-executable compatibility with rollback."] = "Compatibilidad por ejecutable con reversión.",
        ["High DPI compatibility"] = "Compatibilidad DPI alta",
        ["Uses the Windows compatibility manifest for this executable."] = "Usa el manifiesto de compatibilidad de Windows para este ejecutable.",
        ["CAPABILITIES AND LIMITS"] = "CAPACIDADES Y LÍMITES",
        ["Select a title to inspect its options."] = "Selecciona un título para inspeccionar sus opciones.",
        ["Changes are measurable, per executable and reversible from the Rollback Center."] = "Los cambios son medibles, por ejecutable y reversibles desde el Centro de reversión.",
        ["Safety"] = "Seguridad",
        ["Reversibility"] = "Reversibilidad",
        ["Health Center"] = "Centro de salud",
        ["SYSTEM HEALTH"] = "SALUD DEL SISTEMA",
        ["DALNELIO Health Center"] = "Centro de salud DALNELIO",
        ["Evidence-first analysis, before-and-after measurements and safe actions in one place."] = "Análisis basado en evidencia, mediciones antes y después y acciones seguras en un solo lugar.",
        ["Export diagnostic report"] = "Exportar informe de diagnóstico",
        ["Run full analysis"] = "Ejecutar análisis completo",
        ["OVERALL STATUS"] = "ESTADO GENERAL",
        ["WAITING"] = "EN ESPERA",
        ["Run an analysis using current local readings."] = "Ejecuta un análisis con las lecturas locales actuales.",
        ["POWER SOURCE"] = "FUENTE DE ENERGÍA",
        ["Detecting…"] = "Detectando…",
        ["Desktop or battery state"] = "Estado de escritorio o batería",
        ["REVERSIBLE CHANGES"] = "CAMBIOS REVERSIBLES",
        ["Exact prior values saved by DALNELIO"] = "Valores anteriores exactos guardados por DALNELIO",
        ["BUILD INTEGRITY"] = "INTEGRIDAD DE LA COMPILACIÓN",
        ["LOCAL BUILD"] = "COMPILACIÓN LOCAL",
        ["Hash is included in every exported report."] = "El hash se incluye en cada informe exportado.",
        ["HEALTH FINDINGS"] = "HALLAZGOS DE SALUD",
        ["What is correct, what needs attention and why"] = "Qué está correcto, qué necesita atención y por qué",
        ["BEFORE / AFTER"] = "ANTES / DESPUÉS",
        ["Compare a repeatable workload"] = "Compara una carga de trabajo repetible",
        ["Capture before, apply one controlled change, repeat the same workload, then compare."] = "Captura antes, aplica un cambio controlado, repite la misma carga y luego compara.",
        ["Capture baseline"] = "Capturar referencia",
        ["Compare now"] = "Comparar ahora",
        ["No baseline saved"] = "No hay una referencia guardada",
        ["PROCESSES"] = "PROCESOS",
        ["STABILITY CAPTURE"] = "CAPTURA DE ESTABILIDAD",
        ["Observe a real workload for 30 seconds"] = "Observa una carga real durante 30 segundos",
        ["Start capture"] = "Iniciar captura",
        ["No stability capture in this session."] = "No hay una captura de estabilidad en esta sesión.",
        ["SAFE PROCESS MANAGER"] = "GESTOR SEGURO DE PROCESOS",
        ["Visible user applications only"] = "Solo aplicaciones visibles del usuario",
        ["Refresh"] = "Actualizar",
        ["Close selected"] = "Cerrar seleccionado",
        ["DALNELIO does not terminate Windows, services, anti-cheat or background processes."] = "DALNELIO no finaliza Windows, servicios, anticheat ni procesos en segundo plano.",
        ["Application"] = "Aplicación",
        ["Class"] = "Clase",
        ["AUTOMATION"] = "AUTOMATIZACIÓN",
        ["Profiles that respect the power source"] = "Perfiles que respetan la fuente de energía",
        ["Game detection remains optional. On laptops, DALNELIO recommends Gaming only while connected to AC power and restores the previous profile after the game closes."] = "La detección de juegos sigue siendo opcional. En portátiles, DALNELIO recomienda Gaming solo con corriente y restaura el perfil anterior al cerrar el juego.",
        ["PRIVACY"] = "PRIVACIDAD",
        ["Clear boundaries"] = "Límites claros",
        ["Telemetry and reports stay local. Firebase stores account and activation data. Assistant requests are sent only when you press Ask. Passwords and tokens are never exported."] = "La telemetría y los informes permanecen locales. Firebase guarda datos de cuenta y activación. Las solicitudes del asistente solo se envían al presionar Preguntar. Las contraseñas y tokens nunca se exportan.",
        ["CONTROLLED LAB"] = "LABORATORIO CONTROLADO",
        ["Measure before changing"] = "Mide antes de cambiar",
        ["Experimental changes must have a baseline, a clear explanation and a rollback path. Unsafe kernel, security, anti-cheat and service-disabling tweaks stay excluded."] = "Los cambios experimentales deben tener referencia, explicación clara y reversión. Se excluyen ajustes inseguros de kernel, seguridad, anticheat y desactivación de servicios.",
        ["AC power"] = "Corriente alterna",
        ["Battery power"] = "Batería",
        ["Desktop / no battery"] = "Escritorio / sin batería",
        ["No battery reported by Windows"] = "Windows no reporta batería",
        ["Saved"] = "Guardado",
        ["checks"] = "comprobaciones",
        ["RISK FOUND"] = "RIESGO DETECTADO",
        ["ATTENTION"] = "ATENCIÓN",
        ["HEALTHY"] = "SALUDABLE",
        ["Review the red findings before applying changes."] = "Revisa los hallazgos de riesgo antes de aplicar cambios.",
        ["One or more readings deserve verification."] = "Una o más lecturas requieren verificación.",
        ["No immediate risk was detected in the current readings."] = "No se detectó riesgo inmediato en las lecturas actuales.",
        ["System health analysis completed"] = "Análisis de salud del sistema completado",
        ["Performance baseline saved locally"] = "Referencia de rendimiento guardada localmente",
        ["Capture a baseline first"] = "Primero captura una referencia",
        ["Current readings compared with the saved baseline"] = "Lecturas actuales comparadas con la referencia guardada",
        ["Cancel"] = "Cancelar",
        ["Stability capture completed"] = "Captura de estabilidad completada",
        ["Capture cancelled; no conclusion was saved."] = "Captura cancelada; no se guardó ninguna conclusión.",
        ["Select a visible user application first"] = "Primero selecciona una aplicación visible del usuario",
        ["CONNECTION LAYERS"] = "CAPAS DE CONEXIÓN",
        ["Separate the local router, Internet reachability, resolver and game route"] = "Separa el router local, el acceso a Internet, el resolvedor y la ruta del juego",
        ["ROUTER / GATEWAY"] = "ROUTER / PUERTA DE ENLACE",
        ["INTERNET"] = "INTERNET",
        ["DNS LOOKUP"] = "CONSULTA DNS",
        ["GAME ROUTE"] = "RUTA DEL JUEGO",
        ["Not tested"] = "Sin probar",
        ["Requires a running game"] = "Requiere un juego en ejecución",
        ["LOCAL DATA CONTROL"] = "CONTROL DE DATOS LOCALES",
        ["Inspect or delete local diagnostics"] = "Inspecciona o elimina diagnósticos locales",
        ["This does not delete your DALNELIO Account or restore Windows changes. Passwords are never stored here."] = "Esto no elimina tu Cuenta DALNELIO ni restaura cambios de Windows. Las contraseñas nunca se guardan aquí.",
        ["Open local folder"] = "Abrir carpeta local",
        ["Delete diagnostic history"] = "Eliminar historial de diagnóstico",
        ["UPDATE SAFETY"] = "SEGURIDAD DE ACTUALIZACIONES",
        ["Verify this executable"] = "Verifica este ejecutable",
        ["DALNELIO checks the current file hash and Windows signature locally. Updates must come from LanveZa's official distribution."] = "DALNELIO comprueba localmente el hash y la firma de Windows del archivo actual. Las actualizaciones deben provenir de la distribución oficial de LanveZa.",
        ["Verify build"] = "Verificar compilación",
        ["DALNELIO Community"] = "Comunidad DALNELIO",
        ["DALNELIO COMMUNITY"] = "COMUNIDAD DALNELIO",
        ["Profile and friends"] = "Perfil y amigos",
        ["Sharing is optional. Hardware is private unless you explicitly enable it."] = "Compartir es opcional. El hardware permanece privado salvo que lo actives expresamente.",
        ["MY PUBLIC PROFILE"] = "MI PERFIL PÚBLICO",
        ["Profile photo"] = "Foto de perfil",
        ["Stored as a small optimized image."] = "Se guarda como una imagen pequeña optimizada.",
        ["Choose photo"] = "Elegir foto",
        ["Public name"] = "Nombre público",
        ["Public handle"] = "Identificador público",
        ["Short bio"] = "Biografía corta",
        ["Allow signed-in users to find this profile"] = "Permitir que usuarios con sesión encuentren este perfil",
        ["Share CPU, GPU, RAM and active profile"] = "Compartir CPU, GPU, RAM y perfil activo",
        ["Save public profile"] = "Guardar perfil público",
        ["FIND A FRIEND"] = "BUSCAR AMIGO",
        ["Search"] = "Buscar",
        ["No profile selected"] = "Ningún perfil seleccionado",
        ["Send friend request"] = "Enviar solicitud de amistad",
        ["FRIEND REQUESTS"] = "SOLICITUDES DE AMISTAD",
        ["Incoming requests"] = "Solicitudes recibidas",
        ["Accept selected request"] = "Aceptar solicitud seleccionada",
        ["Delete"] = "Eliminar",
        ["Target"] = "Destino",
        ["Confidence"] = "Confianza",
        ["Reason"] = "Motivo",
        ["Delete selected residuals"] = "Eliminar residuos seleccionados",
        ["13 REAL ACTIONS"] = "13 ACCIONES REALES",
        ["SPOTIFY CUSTOMIZATION"] = "PERSONALIZACIÓN DE SPOTIFY",
        ["Spicetify tools"] = "Herramientas de Spicetify",
        ["Uses only an existing local Spicetify installation. DALNELIO never downloads and executes Internet scripts."] = "Usa únicamente una instalación local existente de Spicetify. DALNELIO nunca descarga y ejecuta scripts de Internet.",
        ["Official guide"] = "Guía oficial",
        ["Apply"] = "Aplicar",
        ["Memory pressure was the clearest limit."] = "La presión de memoria fue el límite más evidente.",
        ["CPU temperature reached a range that deserves a cooling check."] = "La temperatura de CPU alcanzó un rango que requiere revisar la refrigeración.",
        ["GPU temperature reached a range that deserves a cooling check."] = "La temperatura de GPU alcanzó un rango que requiere revisar la refrigeración.",
        ["The processor reached saturation during the capture."] = "El procesador alcanzó saturación durante la captura.",
        ["No obvious saturation was observed during this capture."] = "No se observó una saturación evidente durante esta captura."
    };

    /// <summary>
    /// True only for the exact value "es". Apply stores nothing but "es" or "en", so any other
    /// string a caller passed has already been turned into English by this point. T reads this on
    /// every lookup, so changing the language also changes what T returns everywhere, not only in
    /// the tree that was last walked.
    /// </summary>
    public static bool IsSpanish => CurrentLanguage == "es";

    /// <summary>
    /// Returns the Spanish text when the language is Spanish and the exact English key exists;
    /// otherwise it returns the argument unchanged. With "es", T("Settings") gives "Configuración",
    /// while T("Observed events: 5/s") comes back as-is because only "Observed events: 0/s" is a
    /// key. With "en", every input comes back unchanged. That pass-through is what restores
    /// English: the walk hands T the stored English original, and English mode simply writes that
    /// original back.
    /// </summary>
    public static string T(string english) =>
        IsSpanish && Spanish.TryGetValue(english, out var spanish) ? spanish : english;

    /// <summary>
    /// Starts as "en" and changes only inside Apply, so any T call made before the first Apply
    /// always yields English.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    /// <summary>
    /// Entry point for switching a whole window or any subtree: it translates root itself and all
    /// its descendants. It can be called repeatedly with either language, on the same root or on
    /// different roots. Each call works from the remembered originals, so the sequence es, en, es
    /// ends in the same state as a single es. Calling it with English on a tree never visited
    /// before changes no visible text but records every original.
    /// </summary>
    public static void Apply(DependencyObject root, string language)
    {
        // Normalizes the argument: only the exact lowercase "es" selects Spanish, and "ES",
        // "es-MX", an empty string or null all become "en". The value is set before the walk
        // starts because T reads it for every rewrite made during the walk.
        CurrentLanguage = language == "es" ? "es" : "en";
        // A fresh visited set per call, so objects handled by an earlier Apply are processed again
        // this time. Within one call, the set keeps an object reachable through both the logical
        // and the visual tree from being handled twice. Objects that appear after this call keep
        // their current text until Apply runs again.
        ApplyRecursive(root, new HashSet<DependencyObject>());
    }

    /// <summary>
    /// Handles one node, then recurses: its own properties first, then logical children, then
    /// visual children. The blocks below are independent type tests, so one node can hit several of
    /// them. For example, a Button with string content and a string tooltip runs both the content
    /// block and the tooltip block. Every block follows the same three steps: take the stored
    /// original, or else the current string; store it; write T of it.
    /// </summary>
    private static void ApplyRecursive(DependencyObject node, ISet<DependencyObject> visited)
    {
        // HashSet.Add returns false when the node is already present. A node reached a second
        // time, through the other tree or through a repeated path, returns at once without
        // touching its text or descending into it again.
        if (!visited.Add(node)) return;

        // Covers TextBlocks declared directly in markup, and also TextBlocks that templates
        // create, because the visual pass below reaches those as well.
        if (node is TextBlock textBlock)
        {
            // TranslateText performs the blank check and the store-original-then-translate steps
            // for this property.
            TranslateText(textBlock, TextBlock.TextProperty);
        }

        // A TextBox is neither a TextBlock nor a ContentControl, so its text is reached only
        // through this block.
        if (node is TextBox textBox)
        {
            // Only a TextBox whose current text contains "Ask about" or "Pregunta sobre" is
            // translated; every other TextBox is left alone, so text a user typed is never
            // replaced. Both phrases are checked because after a switch to Spanish the box holds
            // the Spanish prompt. "Ask about your hardware…" becomes "Pregunta sobre tu
            // hardware…". On the switch back, the Spanish phrase still qualifies, and the stored
            // English original is written back. The match is ordinal, so case matters.
            if (textBox.Text.Contains("Ask about", StringComparison.Ordinal)
                || textBox.Text.Contains("Pregunta sobre", StringComparison.Ordinal))
                TranslateText(textBox, TextBox.TextProperty);
        }

        // Covers Buttons, Labels, CheckBoxes, RadioButtons and other ContentControls whose Content
        // is a plain string. Content that is an element, such as a StackPanel, fails this test;
        // its text is handled when the walk descends into that element as a logical child.
        if (node is ContentControl contentControl &&
            contentControl.Content is string content)
        {
            // Picks the key through KeyFor: the original stored on an earlier visit while the
            // control still shows it or its translation, else the string now shown, so a label
            // that code set since is kept. Reading the stored value first is what makes switching
            // reversible. Unlike TranslateText, there is no blank check here.
            var key = KeyFor(contentControl.GetValue(OriginalTextProperty) as string, content);
            // Records the original on the first visit, and again whenever code changed the label.
            contentControl.SetValue(OriginalTextProperty, key);
            // SetCurrentValue replaces the string the control shows and keeps a binding on Content
            // alive. A Button showing "Flush DNS cache" with Apply("es"): nothing is stored, the
            // key is "Flush DNS cache", and Content becomes "Vaciar caché DNS". Then Apply("en"):
            // the stored key is read, T returns it unchanged, and Content is "Flush DNS cache"
            // again.
            contentControl.SetCurrentValue(ContentControl.ContentProperty, T(key));
        }

        // Checked on every FrameworkElement, independently of the text and content blocks above.
        // Only tooltips set as plain strings pass; a ToolTip object or any other non-string
        // tooltip is skipped by this test.
        if (node is FrameworkElement element && element.ToolTip is string tooltip)
        {
            // Same remember-then-translate pattern, but keyed through OriginalToolTip so that it
            // never mixes with the content original. For a Button with Content "Run" and tooltip
            // "Run baseline test", the two keys are stored separately. Content becomes "Ejecutar"
            // and the tooltip becomes "Ejecutar prueba base".
            var key = element.GetValue(OriginalToolTipProperty) as string ?? tooltip;
            // On the first visit this records the tooltip original; later visits rewrite the same
            // string.
            element.SetValue(OriginalToolTipProperty, key);
            // The string tooltip is replaced with the looked-up text; in English mode this writes
            // the original back.
            element.ToolTip = T(key);
        }

        // Only HeaderedContentControl headers are handled here, as on GroupBox, Expander and
        // TabItem. Header strings on HeaderedItemsControl types such as MenuItem or TreeViewItem
        // do not pass this test. These controls are also ContentControls, so the content block
        // above has already translated a string Content on this same node.
        if (node is HeaderedContentControl headeredControl && headeredControl.Header is string headerText)
        {
            // Key from OriginalHeader, falling back to the header now shown on the first visit. A
            // header "Settings" becomes "Configuración" in Spanish and returns to "Settings" in
            // English.
            var key = headeredControl.GetValue(OriginalHeaderProperty) as string ?? headerText;
            // Stored on the control itself, separate from OriginalText, which may already hold the
            // Content original for this same node.
            headeredControl.SetValue(OriginalHeaderProperty, key);
            headeredControl.Header = T(key);
        }

        // GridViewColumns are not reached by the tree walk themselves, so their headers are
        // translated from the ListView that owns the GridView. A ListView whose View is some other
        // ViewBase, or null, is skipped here. Each column is examined one by one.
        if (node is ListView listView && listView.View is GridView gridView)
        {
            foreach (var column in gridView.Columns)
            {
                // Header can be any object. Only a string is looked up; a header supplied as an
                // element or through a template keeps whatever it shows.
                if (column.Header is string columnHeader)
                {
                    // The original is stored on the GridViewColumn itself, which is a
                    // DependencyObject, using the same OriginalText property as text elements. A
                    // column is never also a TextBlock or ContentControl, so the two uses cannot
                    // collide. A column headed "Registry path" shows "Ruta del registro" in
                    // Spanish and "Registry path" again in English.
                    var key = column.GetValue(OriginalTextProperty) as string ?? columnHeader;
                    column.SetValue(OriginalTextProperty, key);
                    column.Header = T(key);
                }
            }
        }

        // DataGrid columns are handled the same way from the owning grid, because the walk does
        // not reach the column objects themselves. A column added to the grid after Apply keeps
        // its English header until Apply runs again.
        if (node is DataGrid grid)
        {
            foreach (var column in grid.Columns)
            {
                // Tested per column, so a grid that mixes string and non-string headers translates
                // only the string ones.
                if (column.Header is string columnHeader)
                {
                    // Same remembered-key logic as the GridView columns, with the key held on the
                    // DataGridColumn object.
                    var key = column.GetValue(OriginalTextProperty) as string ?? columnHeader;
                    column.SetValue(OriginalTextProperty, key);
                    // "Publisher" becomes "Editor", "Version" becomes "Versión" and "Size" becomes
                    // "Tamaño" in Spanish; in English the stored originals are written back
                    // unchanged.
                    column.Header = T(key);
                }
            }
        }

        // Logical children come first. GetChildren can yield items that are not DependencyObjects,
        // such as the string inside a Button or the data items of an ItemsControl. OfType drops
        // them, so the walk only ever recurses into DependencyObjects. The logical tree includes
        // content that is not currently rendered, for example the content of a TabItem that is not
        // selected, so such pages are translated before they appear.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            ApplyRecursive(child, visited);

        // Visual children come second. They reach parts created by templates, such as item
        // containers and the TextBlocks inside them, which have no place in the logical tree.
        // VisualTreeHelper accepts only Visual or Visual3D objects and throws for anything else.
        // This type test guards nodes reached through the logical tree that are not visuals, such
        // as a Run inside a TextBlock.
        if (node is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            // The count reflects only visuals that exist now. An element whose template has not
            // been applied yet has no visual children at this point, and text that template
            // creates later is translated only by a later Apply.
            var count = VisualTreeHelper.GetChildrenCount(node);
            // Children are visited in index order. A child already handled during the logical pass
            // hits the visited check and returns immediately, so most declared elements are
            // translated once, on the logical pass.
            for (var index = 0; index < count; index++)
                ApplyRecursive(VisualTreeHelper.GetChild(node, index), visited);
        }
    }

    /// <summary>
    /// Shared helper for TextBlock and the prompt TextBox. It works on any string dependency
    /// property, but it always keeps the original in OriginalText, so it must not be used for two
    /// different properties of the same object. Reading and writing through GetValue and SetValue
    /// lets one routine serve both element types.
    /// </summary>
    private static void TranslateText(DependencyObject element, DependencyProperty property)
    {
        // The as cast yields null when the property does not hold a string.
        var value = element.GetValue(property) as string;
        // The blank check is on the displayed value. A null, empty or whitespace-only text returns
        // before anything is stored. An element with no text on this walk gets its original
        // recorded on a later walk, once it has text.
        if (string.IsNullOrWhiteSpace(value)) return;
        // The stored original wins while the element still shows it or its translation; text that
        // code set since becomes the key. A TextBlock first seen as "CPU LOAD" stores that string
        // and then shows "CARGA DE CPU" in Spanish. The next walk still looks up "CPU LOAD", not
        // the Spanish text on screen.
        var key = KeyFor(element.GetValue(OriginalTextProperty) as string, value);
        // The key lives on the element itself, so it goes away with the element and no outside
        // table has to be kept in step with the tree.
        element.SetValue(OriginalTextProperty, key);
        // SetCurrentValue writes the result without replacing a binding, so bound and templated
        // text still follows its source. With English selected, this writes the original straight
        // back, which is how a switch from Spanish restores the source text.
        element.SetCurrentValue(property, T(key));
    }

    /// <summary>
    /// The stored original stays the key while the text shown is that original or its Spanish
    /// form; any other text was set after the last walk and becomes the key itself.
    /// </summary>
    private static string KeyFor(string? stored, string shown) =>
        stored is not null && (shown == stored || Spanish.GetValueOrDefault(stored) == shown) ? stored : shown;
}
