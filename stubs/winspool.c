/* Stand-in for Windows' print spooler (winspool.drv) under Mono: the calls of
   ImpressoraWindows, each job handed to CUPS by `lp`, failures as Windows codes. */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef struct { char *nome, *arquivo, *tipo; } DOC_INFO_1;
typedef struct { char *fila; pid_t lp; int fd; } Fila;

static pid_t rodar(char **argv, int entrada)
{
    posix_spawn_file_actions_t a;
    posix_spawn_file_actions_init(&a);
    posix_spawn_file_actions_adddup2(&a, entrada, 0);
    posix_spawn_file_actions_addopen(&a, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&a, 1, 2);
    pid_t pid;
    int r = posix_spawnp(&pid, argv[0], &a, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&a);
    return r ? -1 : pid;
}

static int deu_certo(pid_t pid)
{
    int st;
    return pid > 0 && waitpid(pid, &st, 0) == pid && WIFEXITED(st) && WEXITSTATUS(st) == 0;
}

static int falha(int codigo) { errno = codigo; return 0; }

int OpenPrinter(char *nome, Fila **h, void *padrao)
{
    char *argv[] = { "lpstat", "-p", nome, NULL };
    if (!nome || !deu_certo(rodar(argv, 0))) return falha(1801); /* nome de impressora inválido */
    *h = calloc(1, sizeof **h);
    (*h)->fila = strdup(nome);
    return 1;
}

int StartDocPrinter(Fila *f, int nivel, DOC_INFO_1 *doc)
{
    int p[2];
    if (pipe(p) != 0) return falha(63);
    char *argv[] = { "lp", "-d", f->fila, "-o", "raw", "-t", doc->nome ? doc->nome : "TelroTia", NULL };
    fcntl(p[1], F_SETFD, FD_CLOEXEC);
    f->lp = rodar(argv, p[0]);
    f->fd = p[1];
    close(p[0]);
    return f->lp > 0 ? 1 : (close(f->fd), falha(63)); /* impressão cancelada */
}

int StartPagePrinter(Fila *f) { return 1; }
int EndPagePrinter(Fila *f) { return 1; }

int WritePrinter(Fila *f, char *dados, int tamanho, int *escritos)
{
    for (*escritos = 0; *escritos < tamanho;)
    {
        ssize_t n = write(f->fd, dados + *escritos, tamanho - *escritos);
        if (n <= 0) return falha(29); /* falha de escrita */
        *escritos += n;
    }
    return 1;
}

int EndDocPrinter(Fila *f)
{
    close(f->fd);
    return deu_certo(f->lp) ? 1 : falha(63);
}

int ClosePrinter(Fila *f)
{
    free(f->fila);
    free(f);
    return 1;
}
