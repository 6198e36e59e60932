namespace JalveTro;

// Os estados e os tipos que as mãos, o corpo, a pista e os ajustes usam. Os valores numéricos contam:
// vão no quadro da rede (EstadoMao, TipoMao, EstadoCorpo), no gesto publicado (Gesto) e no padrão do
// ajuste (Qualidade); o primeiro de cada um é o valor padrão.

/// <summary>Os gestos das mãos normais: 1 tchau, 2 joinha, 3 apontar, 4 palmas.</summary>
internal enum Gesto { Nenhum, Tchau, Joinha, Apontar, Palmas }

/// <summary>O estado de uma mão de lançar: guardada no pulso, indo, presa num alvo, voltando.</summary>
internal enum EstadoMao { Guardada, Indo, Presa, Voltando }

/// <summary>O estado do corpo: no chão (o normal), no ar, pendurado na corda, caindo num buraco.</summary>
internal enum EstadoCorpo { Chao, Ar, Pendurado, Caindo }

/// <summary>A mão direita de lançar: normal, de salto, de choque.</summary>
internal enum TipoMao { Normal, Salto, Choque }

/// <summary>O tipo de um alvo da pista.</summary>
internal enum TipoAlvo { Alca, Alavanca, Gangorra, Plugue, Scanner, Fonte, Receptor, Tomada, Estacao }

/// <summary>A nitidez do chão e das paredes; Baixa é o padrão (0).</summary>
internal enum Qualidade { Baixa, Alta }
