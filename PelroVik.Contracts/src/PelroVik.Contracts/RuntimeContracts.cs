namespace PelroVik.Contracts;
