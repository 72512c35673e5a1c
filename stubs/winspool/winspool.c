/* Stand-in del spooler de Windows (winspool.drv) para Linux: exporta las funciones que declara ImpresoraRaw
   y entrega cada documento a CUPS como trabajo en bruto (lp -d impresora -t documento -o raw).
   Se compila como libwinspool.drv.so junto a RalnoRo.exe, donde Mono lo carga para DllImport("winspool.drv"). */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { const char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;
typedef struct { char *nombre; FILE *lp; pid_t pid; } Impresora;

static int falla(int codigo) { errno = codigo; return 0; }

/* Lanza argv; con entrada != NULL deja en *entrada la escritura de su stdin. Devuelve el pid. */
static pid_t lanzar(char *const argv[], int *entrada)
{
    int tubo[2];
    if (entrada && pipe(tubo) != 0) return -1;
    pid_t pid = fork();
    if (pid == 0) {
        int nulo = open("/dev/null", O_RDWR);
        dup2(entrada ? tubo[0] : nulo, 0); dup2(nulo, 1); dup2(nulo, 2);
        if (entrada) { close(tubo[0]); close(tubo[1]); }
        execvp(argv[0], argv);
        _exit(127);
    }
    if (entrada) { close(tubo[0]); if (pid < 0) close(tubo[1]); else *entrada = tubo[1]; }
    return pid;
}

static int terminado_bien(pid_t pid)
{
    int estado;
    return pid > 0 && waitpid(pid, &estado, 0) == pid && WIFEXITED(estado) && WEXITSTATUS(estado) == 0;
}

int OpenPrinterA(const char *nombre, void **hPrinter, void *pDefault)
{
    (void)pDefault;
    char *lpstat[] = { "lpstat", "-p", (char *)nombre, NULL };
    if (!nombre || !hPrinter || !terminado_bien(lanzar(lpstat, NULL))) return falla(ERROR_INVALID_PRINTER_NAME);
    Impresora *imp = calloc(1, sizeof *imp);
    imp->nombre = strdup(nombre);
    *hPrinter = imp;
    return 1;
}

int StartDocPrinterA(void *hPrinter, int nivel, DOC_INFO_1 *info)
{
    Impresora *imp = hPrinter;
    int entrada;
    if (!imp || nivel != 1 || imp->lp) return falla(ERROR_INVALID_HANDLE);
    char *lp[] = { "lp", "-d", imp->nombre, "-t", (char *)(info && info->pDocName ? info->pDocName : "RAW"), "-o", "raw", NULL };
    imp->pid = lanzar(lp, &entrada);
    if (imp->pid < 0) return falla(ERROR_INVALID_PRINTER_NAME);
    imp->lp = fdopen(entrada, "wb");
    return (int)imp->pid;
}

int StartPagePrinter(void *hPrinter) { return hPrinter ? 1 : falla(ERROR_INVALID_HANDLE); }
int EndPagePrinter(void *hPrinter) { return hPrinter ? 1 : falla(ERROR_INVALID_HANDLE); }

int WritePrinter(void *hPrinter, const void *datos, int cantidad, int *escritos)
{
    Impresora *imp = hPrinter;
    if (!imp || !imp->lp) return falla(ERROR_INVALID_HANDLE);
    *escritos = (int)fwrite(datos, 1, (size_t)cantidad, imp->lp);
    return *escritos == cantidad;
}

int EndDocPrinter(void *hPrinter)
{
    Impresora *imp = hPrinter;
    if (!imp || !imp->lp) return falla(ERROR_INVALID_HANDLE);
    fclose(imp->lp);
    imp->lp = NULL;
    return terminado_bien(imp->pid) ? 1 : falla(ERROR_INVALID_PRINTER_NAME);
}

int ClosePrinter(void *hPrinter)
{
    Impresora *imp = hPrinter;
    if (!imp) return falla(ERROR_INVALID_HANDLE);
    if (imp->lp) EndDocPrinter(imp);
    free(imp->nombre);
    free(imp);
    return 1;
}
