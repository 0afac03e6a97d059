namespace JalviBex.AntiVirus.Exchange.Transport {
}
