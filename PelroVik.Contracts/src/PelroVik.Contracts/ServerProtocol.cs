using System.Text.Json;

namespace PelroVik.Contracts;
