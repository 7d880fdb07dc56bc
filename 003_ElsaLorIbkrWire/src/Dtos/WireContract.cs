namespace ElsaLor.Ibkr.Wire.Dtos;
