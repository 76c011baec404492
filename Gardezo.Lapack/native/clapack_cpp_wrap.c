/*
 * clapack_cpp_wrap: the native wrapper that Gardezo.Lapack.CLAPACK P/Invokes.
 *
 * Each gardezo_* export takes its scalar arguments by value (as the C# declarations pass
 * them), hands them on to the Fortran LAPACK/BLAS routine of the same name, and returns
 * the routine's INFO (zgemm has none and returns 0). Arrays are column-major, as LAPACK
 * expects. Complex arrays are pairs of doubles (real, imaginary), the layout of
 * Gardezo.Platform.ComplexNumber.
 *
 * Build (Linux): gcc -shared -fPIC -O2 -o libclapack_cpp_wrap.so clapack_cpp_wrap.c -llapack -lblas
 */

#include <stddef.h>

#if defined(_WIN32)
#define GARDEZO_EXPORT __declspec(dllexport)
#else
#define GARDEZO_EXPORT __attribute__((visibility("default")))
#endif

typedef struct
{
	double re;
	double im;
} gardezo_complex;

/* Fortran LAPACK/BLAS entry points. CHARACTER arguments carry a hidden length after the
   last ordinary argument. */
extern void dgesv_(const int *n, const int *nrhs, double *a, const int *lda, int *ipiv,
	double *b, const int *ldb, int *info);
extern void zgesv_(const int *n, const int *nrhs, gardezo_complex *a, const int *lda, int *ipiv,
	gardezo_complex *b, const int *ldb, int *info);
extern void dgbsv_(const int *n, const int *kl, const int *ku, const int *nrhs, double *ab,
	const int *ldab, int *ipiv, double *b, const int *ldb, int *info);
extern void dgtsv_(const int *n, const int *nrhs, double *dl, double *d, double *du,
	double *b, const int *ldb, int *info);
extern void zgesdd_(const char *jobz, const int *m, const int *n, gardezo_complex *a,
	const int *lda, double *s, gardezo_complex *u, const int *ldu, gardezo_complex *vt,
	const int *ldvt, gardezo_complex *work, const int *lwork, double *rwork, int *iwork,
	int *info, size_t jobz_len);
extern void zgelsd_(const int *m, const int *n, const int *nrhs, gardezo_complex *a,
	const int *lda, gardezo_complex *b, const int *ldb, double *s, const double *rcond,
	int *rank, gardezo_complex *work, const int *lwork, double *rwork, int *iwork, int *info);
extern void zgeev_(const char *jobvl, const char *jobvr, const int *n, gardezo_complex *a,
	const int *lda, gardezo_complex *w, gardezo_complex *vl, const int *ldvl,
	gardezo_complex *vr, const int *ldvr, gardezo_complex *work, const int *lwork,
	double *rwork, int *info, size_t jobvl_len, size_t jobvr_len);
extern void zgemm_(const char *transa, const char *transb, const int *m, const int *n,
	const int *k, const gardezo_complex *alpha, const gardezo_complex *a, const int *lda,
	const gardezo_complex *b, const int *ldb, const gardezo_complex *beta,
	gardezo_complex *c, const int *ldc, size_t transa_len, size_t transb_len);

GARDEZO_EXPORT int gardezo_dgesv_(int n, int nrhs, double *a, int lda, int *ipiv,
	double *b, int ldb, int *info)
{
	dgesv_(&n, &nrhs, a, &lda, ipiv, b, &ldb, info);
	return *info;
}

GARDEZO_EXPORT int gardezo_zgesv_(int n, int nrhs, gardezo_complex *a, int lda, int *ipiv,
	gardezo_complex *b, int ldb, int *info)
{
	zgesv_(&n, &nrhs, a, &lda, ipiv, b, &ldb, info);
	return *info;
}

GARDEZO_EXPORT int gardezo_dgbsv_(int n, int kl, int ku, int nrhs, double *ab, int ldab,
	int *ipiv, double *b, int ldb, int *info)
{
	dgbsv_(&n, &kl, &ku, &nrhs, ab, &ldab, ipiv, b, &ldb, info);
	return *info;
}

GARDEZO_EXPORT int gardezo_dgtsv_(int n, int nrhs, double *dl, double *d, double *du,
	double *b, int ldb, int *info)
{
	dgtsv_(&n, &nrhs, dl, d, du, b, &ldb, info);
	return *info;
}

GARDEZO_EXPORT int gardezo_zgesdd_(char jobz, int m, int n, gardezo_complex *a, int lda,
	double *s, gardezo_complex *u, int ldu, gardezo_complex *vt, int ldvt,
	gardezo_complex *work, int lwork, double *rwork, int *iwork, int *info)
{
	zgesdd_(&jobz, &m, &n, a, &lda, s, u, &ldu, vt, &ldvt, work, &lwork, rwork, iwork, info, 1);
	return *info;
}

GARDEZO_EXPORT int gardezo_zgelsd_(int m, int n, int nrhs, gardezo_complex *a, int lda,
	gardezo_complex *b, int ldb, double *s, double rcond, int *rank,
	gardezo_complex *work, int lwork, double *rwork, int *iwork, int *info)
{
	zgelsd_(&m, &n, &nrhs, a, &lda, b, &ldb, s, &rcond, rank, work, &lwork, rwork, iwork, info);
	return *info;
}

GARDEZO_EXPORT int gardezo_zgeev_(char jobvl, char jobvr, int n, gardezo_complex *a, int lda,
	gardezo_complex *w, gardezo_complex *vl, int ldvl, gardezo_complex *vr, int ldvr,
	gardezo_complex *work, int lwork, double *rwork, int *info)
{
	zgeev_(&jobvl, &jobvr, &n, a, &lda, w, vl, &ldvl, vr, &ldvr, work, &lwork, rwork, info, 1, 1);
	return *info;
}

GARDEZO_EXPORT int gardezo_zgemm_(char transa, char transb, int m, int n, int k,
	gardezo_complex alpha, const gardezo_complex *a, int lda, const gardezo_complex *b,
	int ldb, gardezo_complex beta, gardezo_complex *c, int ldc)
{
	zgemm_(&transa, &transb, &m, &n, &k, &alpha, a, &lda, b, &ldb, &beta, c, &ldc, 1, 1);
	return 0;
}
